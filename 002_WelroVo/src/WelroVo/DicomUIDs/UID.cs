/*
 * Represents a UID string together with its type, retired flag and description. It resolves text
 * against registry classes whose public static fields hold UID instances. Parse scans those
 * classes in the order the static constructor lists them. The implicit string conversion uses
 * Parse and falls back to a bare UID when nothing matches.
 */
using WelroVo.Enums;
using System;
using System.Reflection;

namespace WelroVo.DicomUIDs
{
	public class UID
	{
		private readonly UIDType uidType;
		private readonly string value;
		private readonly bool retired;
		private readonly string description;
		private static readonly Type[] registryTypes;

		public UIDType Type
		{
			get
			{
				return this.uidType;
			}
		}

		public string Value
		{
			get
			{
				return this.value;
			}
		}

		public bool Retired
		{
			get
			{
				return this.retired;
			}
		}

		public string Description
		{
			get
			{
				return this.description;
			}
		}

		public string Name
		{
			get
			{
				string text;
				// Reruns the registry scan on each access, so a UID whose value is in no registry
				// gets an empty name.
				UID.Parse(this.Value, out text);
				return text;
			}
		}

		internal UID(string Value, bool Retired)
		{
			this.value = Value;
			this.retired = Retired;
		}

		internal UID(string Value, UIDType UIDType, string Description, bool Retired)
		{
			this.value = Value;
			this.retired = false;
			this.uidType = UIDType;
			this.retired = Retired;
			this.description = Description;
		}

		internal UID(string Value, UIDType UIDType)
		{
			this.value = Value;
			this.retired = false;
			this.uidType = UIDType;
		}

		public static implicit operator UID(string value)
		{
			string text;
			UID uid = UID.Parse(value, out text);
			bool flag = uid == null;
			if (flag)
			{
				// Unregistered text becomes a non-retired UID with the default type and a null
				// description.
				uid = new UID(value, false);
			}
			return uid;
		}

		public static implicit operator string(UID uid)
		{
			return uid.Value;
		}

		/// <summary>
		/// A field matches on its UID value or on its field name, so a name such as a field's
		/// identifier also resolves. The first match wins; with no match, Name is "" and null is
		/// returned.
		/// </summary>
		public static UID Parse(string Value, out string Name)
		{
			Type[] array = UID.registryTypes;
			int i = 0;
			while (i < array.Length)
			{
				FieldInfo[] fields = array[i].GetFields(BindingFlags.Static | BindingFlags.Public);
				int j = 0;
				while (j < fields.Length)
				{
					FieldInfo fieldInfo = fields[j];
					UID uid = fieldInfo.GetValue(null) as UID;
					bool flag = uid.Value == Value;
					if (flag)
					{
						Name = fieldInfo.Name;
						return uid;
					}
					bool flag2 = fieldInfo.Name == Value;
					if (flag2)
					{
						Name = fieldInfo.Name;
						return uid;
					}
					j++;
				}
				i++;
			}
			Name = "";
			return null;
		}

		public override string ToString()
		{
			return this.Value;
		}

		static UID()
		{
			// This order decides which registry wins when fields in two classes share a value or
			// name.
			UID.registryTypes = new Type[]
			{
				typeof(ApplicationContexts),
				typeof(TransferSyntaxes),
				typeof(MetaSOPClasses),
				typeof(WellKnownInstances),
				typeof(SOPClasses),
				typeof(FramesOfReference)
			};
		}
	}
}
