using System.Collections.ObjectModel;

namespace WelroVo
{
/// <summary>
/// A collection of <see cref="DicomAssociation"/> items.
/// </summary>
public class DicomAssociationCollection : Collection<DicomAssociation>
{
	/// <summary>
	/// Backing field for Tag; the collection never reads it, so any value the application stores is
	/// returned unchanged.
	/// </summary>
	object tag;
	/// <summary>
	/// Gets or sets the value of an arbitrary property that is attached to the collection.
	/// </summary>
	/// <value>
	/// The <see cref="Tag"/> can hold any value and is available to the application to use as required.
	/// </value>
	public object Tag
	{
		get
		{
			return tag;
		}
		set
		{
			tag=value;	
		}
	}	
}

}
