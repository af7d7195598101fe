/*
 * ItemTuningProjectile registers its object with ItemTuning on Awake. ItemTuningAudio scales an
 * item's audio sources by ItemTuning.AudioScale. It multiplies each source's volume as first
 * captured, so repeated Apply calls never compound the scale.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace ValuablesPatchpack;

internal sealed class ItemTuningProjectile : MonoBehaviour
{
    public Item Definition;

    private void Awake() => ItemTuning.RegisterProjectile(gameObject, Definition);
}

internal sealed class ItemTuningAudio : MonoBehaviour
{
    private ItemTuning.Entry _entry;
    private AudioSource[] _sources;
    private float[] _volume;

    internal void Initialize(ItemTuning.Entry entry)
    {
        _entry = entry;
        Apply();
    }

    private IEnumerator Start()
    {
        // Waits one frame before capturing the sources. Until Capture has run, Apply, including
        // the call from Initialize, finds no sources and does nothing.
        yield return null;
        ItemTuning.CaptureAudio(gameObject, _entry, this);
        Apply();
    }

    internal void Capture(AudioSource[] sources)
    {
        _sources = sources;
        _volume = sources.Select(s => s.volume).ToArray();
    }

    internal void Apply()
    {
        if (_sources == null)
            return;
        var scale = ItemTuning.AudioScale(_entry);
        for (var i = 0; i < _sources.Length; i++)
            if (_sources[i] != null)
                _sources[i].volume = _volume[i] * scale;
    }
}
