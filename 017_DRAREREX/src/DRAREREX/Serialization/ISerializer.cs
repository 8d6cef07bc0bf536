/*
 * Contract for writing a value and reading it back; Serialize reports success as a bool.
 */
namespace DRAREREX.Serialization
{
    public interface ISerializer<T>
    {
        bool Serialize(T value);
        T Deserialize();
    }
}
