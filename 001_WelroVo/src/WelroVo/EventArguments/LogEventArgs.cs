/*
 * Carries one log entry's level, source and text, which the internal constructor fixes and
 * read-only properties expose.
 */
using System;

namespace WelroVo.EventArguments
{
	public class LogEventArgs
	{
		#region Private members
		private int m_Level;
		private String m_source;
		private String m_text;
	
		/// <summary>
		/// Stores each argument as given, with no check for null.
		/// </summary>
		internal LogEventArgs(int level, String source, String text)
		{
			this.m_Level = level;
			this.m_source = source;
			this.m_text = text;
		}


		#endregion


		public int Level
		{
			get { return this.m_Level; }
		}

		public String Source
		{
			get { return this.m_source; }
		}

		public String Text
		{
			get { return m_text; }
		}

	}
}
