// Stand-in for the ShowEnemyHealth mod (not the real mod): a health bar held above the enemy in view, at the top of
// the enemy body's colliders. Its bounds pass reads the body unguarded, so it throws once the body is gone.
using BepInEx;
using UnityEngine;

namespace ShowEnemyHealth
{
    [BepInPlugin("REPO_ShowEnemyHealth", "ShowEnemyHealth", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    /// <summary>The health bar of the enemy in view.</summary>
    public class CustomEnemyHealthUI : MonoBehaviour
    {
        public Enemy currEnemy;
        public EnemyRigidbody enemyRigidBody;
        public Vector3 targetWorldspaceOffset;

        void Update() => UpdateTargetWorldSpaceOffset();

        /// <summary>Lifts the bar to the top of the body's colliders.</summary>
        void UpdateTargetWorldSpaceOffset()
        {
            EnemyRigidbody body = enemyRigidBody;
            float top = 0f;
            foreach (Collider collider in body.GetComponentsInChildren<Collider>())
                top = Mathf.Max(top, collider.bounds.max.y - body.transform.position.y);
            targetWorldspaceOffset = new Vector3(0f, top, 0f);
        }
    }
}
