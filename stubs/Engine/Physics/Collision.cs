// Stand-in for the Unity engine (UnityEngine): collision reports, holding the contacts they are made with.
namespace UnityEngine
{
    public struct ContactPoint
    {
        public ContactPoint(Vector3 point, Vector3 normal) { this.point = point; this.normal = normal; }

        public Vector3 point { get; }
        public Vector3 normal { get; }
    }

    public class Collision
    {
        readonly ContactPoint[] m_Contacts;

        public Collision(Collider collider, params ContactPoint[] contacts)
        {
            this.collider = collider;
            m_Contacts = contacts;
        }

        public Collider collider { get; }
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }
}
