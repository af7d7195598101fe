// Stand-in for Wesley's Enemies' Lost Droid (not the real mod): in its swing state it measures the distance to its
// target player every frame, swinging while in reach and going back to the chase once out of reach. When the target
// has gone (left or died), the measurement throws every frame and the droid stays stuck in the swing.
using UnityEngine;

namespace WesleysEnemies.AI
{
    public class LostDroid : MonoBehaviour
    {
        public enum State { Idle, Chase, RSwing }
        public State currentState;
        public float swingTime, windUp = 0.5f;
        public int swings;
        public Vector3 lastSwingFrom;
        private PlayerAvatar _targetPlayer;

        void Update()
        {
            if (currentState == State.RSwing) StateRSwing();
        }

        void StateRSwing()
        {
            float step = Time.deltaTime;
            float elapsed = swingTime + step;
            Vector3 from = transform.position;
            bool ready = elapsed >= windUp;
            float distance = Vector3.Distance(_targetPlayer.transform.position, transform.position);
            bool inRange = distance < 1f;
            if (!inRange) { currentState = State.Chase; swingTime = 0f; return; }
            swingTime = ready ? 0f : elapsed;
            if (ready) { swings++; lastSwingFrom = from; }
        }
    }
}
