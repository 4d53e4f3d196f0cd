// Stand-in for the larger program's data models part (Agilent.B1500.DataModels): the named
// item and the read-only indexed set of such items.
namespace Agilent.B1500.DataModels
{
	/// <summary>
	/// An item known by its name.
	/// </summary>
	public interface IDescriptor
	{
		string Name { get; }
	}

	/// <summary>
	/// A read-only, indexed set of descriptors.
	/// </summary>
	public interface IDescriptorSet
	{
		int Count { get; }

		IDescriptor this[int index] { get; }

		bool Contains( IDescriptor item );

		int IndexOf( IDescriptor item );

		IDescriptor[] ToArray();
	}
}
