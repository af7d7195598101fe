// Stand-in for Unity's physics components (not the real engine): colliders are (oriented) boxes in world space,
// computed from the transform; sphere, capsule and mesh colliders behave as their bounding box. No simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum PhysicsMaterialCombine { Average, Multiply, Minimum, Maximum }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public class Collider : Component
    {
        /// <summary>Every collider created; destroyed ones are dropped when queried.</summary>
        internal static readonly List<Collider> All = new List<Collider>();
        public Collider() { All.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public float contactOffset { get; set; } = 0.01f;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>The shape's centre and half size in its own axes, before scale.</summary>
        internal virtual Vector3 LocalCenter => Vector3.zero;
        internal virtual Vector3 LocalHalf => Vector3.zero;

        /// <summary>The shape as a world box for the given pose of its transform.</summary>
        internal Box ShapeAt(Vector3 position, Quaternion rotation)
        {
            var scale = transform.lossyScale;
            var half = Vector3.Scale(scale, LocalHalf);
            return new Box(position + rotation * Vector3.Scale(scale, LocalCenter), rotation, new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z)));
        }
        internal Box Shape => ShapeAt(transform.position, transform.rotation);

        /// <summary>Enabled, on an active object, not destroyed.</summary>
        internal bool Present => this != null && enabled && gameObject.activeInHierarchy;

        /// <summary>
        /// Always computed from the box, even for a disabled collider or one on an inactive object.
        /// Unity returns an empty bounds in those cases.
        /// </summary>
        public Bounds bounds => Shape.Bounds;
        public Vector3 ClosestPoint(Vector3 position) => Shape.Closest(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Shape.Ray(ray.origin, ray.direction, out float d, out var normal) || d > maxDistance) return false;
            hitInfo = new RaycastHit(this, ray.GetPoint(d), normal, d);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalHalf => size * 0.5f;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalHalf => Vector3.one * radius;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the height: 0 x, 1 y, 2 z.</summary>
        public int direction { get; set; } = 1;
        internal override Vector3 LocalCenter => center;
        internal override Vector3 LocalHalf { get { var h = Vector3.one * radius; h[direction] = Math.Max(radius, height * 0.5f); return h; } }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Vector3 LocalCenter => sharedMesh != null ? sharedMesh.bounds.center : Vector3.zero;
        internal override Vector3 LocalHalf => sharedMesh != null ? sharedMesh.bounds.extents : Vector3.zero;
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get; set; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public float maxAngularVelocity { get; set; } = 7f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// MovePosition and MoveRotation set the transform at once. Unity's Rigidbody applies them
        /// at the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        /// <summary>
        /// The velocity changes as soon as this is called, and the body is not woken. Unity applies
        /// the force in the next physics step and wakes the body. For example, ForceMode.Impulse
        /// with force (2,0,0) on mass 2 adds (1,0,0) to linearVelocity at once.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = mode == ForceMode.Force || mode == ForceMode.Acceleration ? Time.fixedDeltaTime : 1f;
            float m = mode == ForceMode.Force || mode == ForceMode.Impulse ? mass : 1f;
            linearVelocity += force * (dt / m);
        }
        /// <summary>
        /// The body is empty, so torque never changes angularVelocity. Unity turns a non-kinematic
        /// body.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { }
        bool _sleeping;
        /// <summary>
        /// IsSleeping reports only what Sleep or WakeUp last set. Unlike Unity, AddForce and
        /// contacts never wake the body here.
        /// </summary>
        public void Sleep() => _sleeping = true;
        public void WakeUp() => _sleeping = false;
        public bool IsSleeping() => _sleeping;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
    }
    public class FixedJoint : Joint { }
}
