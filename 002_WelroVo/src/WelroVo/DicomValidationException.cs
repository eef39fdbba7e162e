/*
 * Reports a validation failure on a DICOM attribute together with where it sits among nested
 * items. Each constructor passes its message arguments to DicomException, then records the failed
 * attribute and builds Path from the caller's stack of item locations, ending with an entry for
 * the failed attribute at the given index.
 */
using System;
using System.Collections.Generic;

namespace WelroVo
{
	public class DicomValidationException : DicomException
	{
		private DicomAttribute attribute;

		private List<ItemLocation> path;

		public DicomAttribute Attribute
		{
			get
			{
				return attribute;
			}
			internal set
			{
				attribute = value;
			}
		}

		public List<ItemLocation> Path
		{
			get
			{
				return path;
			}
			internal set
			{
				path = value;
			}
		}

		/// <summary>
		/// These read through Attribute, so they rely on a constructor having set it.
		/// </summary>
		public DicomDataSet DataSet => Attribute.DataSet;

		public int Group => Attribute._Group;

		public int Element => Attribute._Element;

		internal DicomValidationException(int code, DicomAttribute failedAttribute, Stack<ItemLocation> locations, int index)
			: base(code)
		{
			Initialize(failedAttribute, locations, index);
		}

		internal DicomValidationException(int code, string text, DicomAttribute failedAttribute, Stack<ItemLocation> locations, int index)
			: base(code, text)
		{
			Initialize(failedAttribute, locations, index);
		}

		internal DicomValidationException(int code, int first, int second, string text, DicomAttribute failedAttribute, Stack<ItemLocation> locations, int index)
			: base(code, first, second, text)
		{
			Initialize(failedAttribute, locations, index);
		}

		internal DicomValidationException(int code, int first, int second, int third, string text, DicomAttribute failedAttribute, Stack<ItemLocation> locations, int index)
			: base(code, first, second, third, text)
		{
			Initialize(failedAttribute, locations, index);
		}

		internal DicomValidationException(int code, string text1, string text2, DicomAttribute failedAttribute, Stack<ItemLocation> locations, int index)
			: base(code, text1, text2)
		{
			Initialize(failedAttribute, locations, index);
		}

		internal DicomValidationException(int code, string text1, string text2, string text3, DicomAttribute failedAttribute, Stack<ItemLocation> locations, int index)
			: base(code, text1, text2, text3)
		{
			Initialize(failedAttribute, locations, index);
		}

		private void Initialize(DicomAttribute failedAttribute, Stack<ItemLocation> locations, int index)
		{
			Attribute = failedAttribute;
			// CopyPath creates the list, so it must run before the Add below. Copying into a new
			// list keeps Path unchanged when the caller later pushes or pops its stack.
			CopyPath(locations);
			Path.Add(new ItemLocation(failedAttribute, index));
		}

		private void CopyPath(Stack<ItemLocation> locations)
		{
			Path = new List<ItemLocation>();
			// A Stack enumerates from the most recently pushed entry downward, so Path starts with
			// the top of the stack, and the failed attribute's entry comes last.
			foreach (ItemLocation current in locations)
			{
				Path.Add(current.CreateCopy());
			}
		}
	}
}
