using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace WelroVo
{
	/// <summary>
	/// High performance store for DICOM attributes.
	/// </summary>
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		internal DicomDataSet EffectiveValidationSet
		{
			get
			{
				// A separate validation dataset takes precedence when one is set. Otherwise this
				// dataset validates itself.
				return ValidationDataSet == null ? this : ValidationDataSet;
			}
		}

		internal void AddImageAttributes(int columns, int rows, int frames, int bits)
		{
			Add(Enums.Keyword.Rows, rows);
			Add(Enums.Keyword.Columns, columns);
			Add(Enums.Keyword.BitsAllocated, bits);
			Add(Enums.Keyword.BitsStored, bits);
			// HighBit is one below the stored bit count, so 8 bits gives a HighBit of 7 and 16
			// bits gives 15.
			Add(Enums.Keyword.HighBit, bits - 1);
			// A value of 0 marks the pixel values as unsigned.
			Add(Enums.Keyword.PixelRepresentation, 0);
			Add(Enums.Keyword.DigitalImageFormatAcquired, "Bitmap Import");

			// NumberOfFrames is written only for multi-frame images. A single frame leaves it
			// absent.
			if (frames > 1)
				Add(Enums.Keyword.NumberOfFrames, frames);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return attributes.GetEnumerator();
		}

		IEnumerator<DicomAttribute> IEnumerable<DicomAttribute>.GetEnumerator()
		{
			return attributes.Values.GetEnumerator();
		}

		/// <summary>
		/// Count of the number of top-level attributes.
		/// </summary>
		public int Count
		{
			get
			{
				return attributes.Count;
			}
		}

		internal Size Size
		{
			get
			{
				// A missing or unreadable Rows or Columns attribute gives a Size of 0 by 0 instead
				// of an exception.
				try
				{
					return new Size(
						(int)GetAttributeByKeyword(Enums.Keyword.Columns).GetFirstUInt16(),
						(int)GetAttributeByKeyword(Enums.Keyword.Rows).GetFirstUInt16());
				}
				catch
				{
					return new Size(0, 0);
				}
			}
		}

		internal void SetString(Enums.Keyword keyword, string value)
		{
			Add(new DicomAttribute(keyword, value, this));
		}

		/// <summary>
		/// Add a string value. Conformance will <i>not</i> be checked.
		/// </summary>
		internal void SetStringUnvalidated(Enums.Keyword keyword, string value)
		{
			// The current validation setting is saved so it can be put back after this single
			// unvalidated add.
			var previous = ValidationTypes;
			ValidationTypes = Enums.ValidationTypes.None;
			Add(new DicomAttribute(keyword, value, this));
			ValidationTypes = previous;
		}

		internal void SetUShort(Enums.Keyword keyword, ushort value)
		{
			Add(new DicomAttribute(keyword, value, this));
		}

		/// <summary>
		/// Add an attribute, replacing any existing attribute with the same tag.
		/// </summary>
		public void Add(DicomAttribute attribute)
		{
			// When the writer lock is already held, the replacement is done directly. Otherwise it
			// runs inside a PixelConverter scope.
			if (dataLock.IsWriterLockHeld)
			{
				// Removing first makes Add act as a replace, since Dictionary.Add throws on a
				// duplicate key.
				attributes.Remove(attribute.GetTagValue());
				attributes.Add(attribute.GetTagValue(), attribute);
			}
			else
			{
				using (new PixelConverter(this))
				{
					attributes.Remove(attribute.GetTagValue());
					attributes.Add(attribute.GetTagValue(), attribute);
				}
			}

			// A new NumberOfFrames value clears the cached frame count so it is worked out again.
			if (attribute.KeywordCode == Enums.Keyword.NumberOfFrames)
				CachedFrameCount = 0;
		}

		internal void AddReference(Enums.Keyword keyword, DicomUid sopClass, DicomUid sopInstance)
		{
			// The reference item is built with validation turned off and then becomes the only
			// item of the sequence.
			var item = new DicomDataSet(Enums.ValidationTypes.None);
			item.SetString(Enums.Keyword.ReferencedSOPClassUID, DicomUid.c(sopClass));
			item.SetString(Enums.Keyword.ReferencedSOPInstanceUID, DicomUid.c(sopInstance));

			AddSequenceItem(keyword, item);
		}

		internal void AddSequenceItem(Enums.Keyword keyword, DicomDataSet item)
		{
			// The new collection holds just this one item, and it replaces any sequence already
			// stored under the keyword.
			var items = new DicomDataSetCollection();
			items.Add(item);
			AddSequence(keyword, items);
		}

		internal void AddSequence(Enums.Keyword keyword, IEnumerable<DicomDataSet> items)
		{
			var attribute = new DicomAttribute(keyword, items, this);
			Add(attribute);
		}

		internal void AddEmpty(Enums.Keyword keyword)
		{
			var attribute = new DicomAttribute(keyword, this);
			Add(attribute);
		}

		internal DicomDataSet GetSequenceItem(Enums.Keyword keyword, int index)
		{
			var attribute = GetAttributeByKeyword(keyword);
			var items = default(DicomDataSetCollection);
			if (attribute.Exists)
				items = attribute.ToSequenceCollection();
			else
				return null;
			// Items are numbered from 1 here, so an index of 0 yields null and an index equal to
			// Count returns the last item.
			if (index == 0)
				return null;
			if (items == null)
				return null;
			if (index > items.Count)
				return null;
			return items[index - 1];
		}

		/// <summary>
		/// Get the status, in effect assuming this is a C-FIND response.
		/// </summary>
		internal ushort Status
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.Status).GetFirstUInt16();
			}
		}

		/// <summary>
		/// Get or set the patient's name, in effect assuming the item exists.
		/// </summary>
		/// <value>The name of the patient.</value>
		public string Name
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.PatientName).String;
			}

			set
			{
				SetString(Enums.Keyword.PatientName, value);
			}
		}

		/// <summary>
		/// Get or set the patient's ID, in effect assuming the item exists.
		/// </summary>
		/// <value>The patient ID.</value>
		public string PatientID
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.PatientID).String;
			}

			set
			{
				SetString(Enums.Keyword.PatientID, value);
			}
		}

		/// <summary>
		/// Get or set the patient's accession number, in effect assuming the item exists.
		/// </summary>
		public string AccessionNumber
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.AccessionNumber).String;
			}

			set
			{
				SetString(Enums.Keyword.AccessionNumber, value);
			}
		}

		/// <summary>
		/// Get or set the patient's sex, in effect assuming the item exists.
		/// </summary>
		/// <value>The sex of the patient.</value>
		public string Sex
		{
			get
			{
				var value = GetAttributeByKeyword(Enums.Keyword.PatientSex).Value;
				// An absent sex gives an empty string instead of null.
				if (value == null)
				{
					return "";
				}

				return (string)value;
			}

			set
			{
				SetString(Enums.Keyword.PatientSex, value);
			}
		}

		/// <summary>
		/// Get or set the patient's DOB, in effect assuming the item exists.
		/// </summary>
		public DateTime DateOfBirth
		{
			get
			{
				var value = GetAttributeByKeyword(Enums.Keyword.PatientBirthDate).Value;
				// An absent birth date gives DateTime.MinValue, so callers can test for that
				// value.
				if (value == null)
				{
					return DateTime.MinValue;
				}

				return (DateTime)value;
			}

			set
			{
				Add(Enums.Keyword.PatientBirthDate, value);
			}
		}

		/// <summary>
		/// Get or set the StudyInstanceUID, in effect assuming the item exists.
		/// </summary>
		/// <value>The study UID.</value>
		public string StudyUID
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.StudyInstanceUID).String;
			}

			set
			{
				SetString(Enums.Keyword.StudyInstanceUID, value);
			}
		}

		/// <summary>
		/// Get or set the SeriesInstanceUID, in effect assuming the item exists.
		/// </summary>
		/// <value>The series UID.</value>
		public string SeriesUID
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.SeriesInstanceUID).String;
			}

			set
			{
				SetString(Enums.Keyword.SeriesInstanceUID, value);
			}
		}

		internal void ClearPixels()
		{
			// Pixel data is released through the Pixels object before the change log is cleared.
			if (Pixels != null)
				Pixels.v(this);

			changeLog.Clear();
		}

		/// <summary>
		/// Get or set the StudyDescription, in effect assuming the item exists.
		/// </summary>
		public string StudyDescription
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.StudyDescription).String;
			}

			set
			{
				SetString(Enums.Keyword.StudyDescription, value);
			}
		}

		/// <summary>
		/// Get or set the SeriesDescription, in effect assuming the item exists.
		/// </summary>
		public string SeriesDescription
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.SeriesDescription).String;
			}

			set
			{
				SetString(Enums.Keyword.SeriesDescription, value);
			}
		}

		/// <summary>
		/// Get or set the SOPInstanceUID, in effect assuming the item exists.
		/// </summary>
		public string InstanceUID
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.SOPInstanceUID).String;
			}

			set
			{
				SetString(Enums.Keyword.SOPInstanceUID, value);
			}
		}

		/// <summary>
		/// Get or set the SOPClassUID, in effect assuming the item exists.
		/// </summary>
		public string SOPClass
		{
			get
			{
				// Only a directory file carries this offset attribute, so its presence makes the
				// media storage directory class win over any SOPClassUID value.
				if (GetAttributeByKeyword(Enums.Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists)
				{
					return DicomUIDs.SOPClasses.MediaStorageDirectory;
				}

				return GetAttributeByKeyword(Enums.Keyword.SOPClassUID).String;
			}

			set
			{
				SetString(Enums.Keyword.SOPClassUID, value);
			}
		}

		/// <summary>
		/// Remove an item.
		/// </summary>
		public void Remove(int Group, int Element)
		{
			attributes.Remove(DicomAttribute.CombineTag((ushort)Group, (ushort)Element));
		}

		/// <summary>
		/// Remove an item.
		/// </summary>
		public void Remove(Enums.Keyword Keyword)
		{
			// The keyword value packs the tag as group in the high 16 bits and element in the low
			// 16, so 0x00100020 splits into group 0x0010 and element 0x0020.
			var group = (int)((uint)Keyword >> 16);
			// Shifting left then right by 16 clears the group bits and keeps only the element.
			var element = (int)((uint)Keyword << 16 >> 16);

			Remove(group, element);
		}

		/// <summary>
		/// Open an association to the specified node, send the dataset, and close the association. Returns the status.
		/// </summary>
		public int Send(string Node, int Port, string CallingAE, string CalledAE)
		{
			return Send(Node, Port, CallingAE, CalledAE, null);
		}

		/// <summary>
		/// Open an association to the specified node, send the dataset, and close the association. Returns the status.
		/// </summary>
		public int Send(string Node, int Port, string CallingAE, string CalledAE, IEnumerable<string> OfferedTS)
		{
			using (var association = new DicomAssociation())
			{
				// An empty list of transfer syntaxes is handled like null, and the context is then
				// requested without naming any syntaxes.
				if (OfferedTS != null && OfferedTS.Count() > 0)
					association.RequestedContexts.Add(SOPClass, OfferedTS);
				else
					association.RequestedContexts.Add(SOPClass);

				// The association has to be open before the instances are sent, and LastStatus is
				// read only after the send.
				association.Open(Node, Port, CallingAE, CalledAE);
				association.SendInstances(this);
				return association.LastStatus;
			}
		}
	}
}
