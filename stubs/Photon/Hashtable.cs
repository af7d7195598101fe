// Stand-in for Photon's ExitGames.Client.Photon.Hashtable (not the real library): the key/value
// table used for room and player custom properties.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
    }
}
