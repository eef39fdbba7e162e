/*
 * Bundles an informational message with its level and the association it concerns; all three are
 * fixed at construction and exposed read-only.
 */
using System;

namespace WelroVo.EventArguments
{
	public class InfoMessageArgs
	{

		#region Constructors

		#region private members
		private String _Message;
		private Int32  _Level;
		private WelroVo.DicomAssociation _Association;

		#endregion

		/// <summary>
		/// No argument is checked, so any of them may be null.
		/// </summary>
		internal InfoMessageArgs(int Level, String Message, WelroVo.DicomAssociation Association)
		{
			this._Message = Message;
			this._Level = Level;
			this._Association = Association;
		}

		#endregion

		#region Public properties

		public String Message
		{
			get { return this._Message; }
		}

		public int Level
		{
			get { return this._Level; }
		}

		public DicomAssociation Association
		{
			get { return this._Association; }
		}

		#endregion

	}

}
