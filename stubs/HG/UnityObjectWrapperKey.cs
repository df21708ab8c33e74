// Stand-in for the game's HG library: UnityObjectWrapperKey<T>, a dictionary key that wraps a Unity object.
namespace HG
{
    public struct UnityObjectWrapperKey<T> : System.IEquatable<UnityObjectWrapperKey<T>> where T : UnityEngine.Object
    {
        public readonly T value;

        public UnityObjectWrapperKey(T value) { this.value = value; }

        // Keyed by reference, so a destroyed object still finds its own entry.
        public bool Equals(UnityObjectWrapperKey<T> other) => ReferenceEquals(value, other.value);
        public override bool Equals(object obj) => obj is UnityObjectWrapperKey<T> k && Equals(k);
        public override int GetHashCode() => ReferenceEquals(value, null) ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
    }
}
