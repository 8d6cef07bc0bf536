/*
 * Generic contract for saving a value of T and reading it back.
 */
namespace DRAREREX.Serialization
{
	public interface ISerializer<T>
	{
		bool Serialize(T value);

		T Deserialize();
	}
}
