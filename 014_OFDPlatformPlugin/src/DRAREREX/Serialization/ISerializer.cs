/*
 * Pairs writing a value, which returns a bool, with reading one back without arguments.
 */
namespace DRAREREX.Serialization
{
    public interface ISerializer<T>
    { 
        bool Serialize(T value);
        T Deserialize();
    }
}
