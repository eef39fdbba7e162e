using System;

namespace WelroVo.EventArguments
{
   /// <summary>
   /// Arguments that are passed on from a log event
   /// </summary>
   public class LogEventArgs
   {
      /// <summary>
      /// All three values are fixed at construction, and nothing checks them for null.
      /// </summary>
      private readonly int m_Level;
      private readonly String m_Source;
      private readonly String m_Text;

      internal LogEventArgs(int Level, String Source, String Text)
      {
         m_Level = Level;
         m_Source = Source;
         m_Text = Text;
      }

      /// <summary>
      /// The level of specificity of the log event
      /// </summary>
      public int Level
      {
         get { return m_Level; }
      }

      /// <summary>
      /// Singled out source of the event
      /// </summary>
      /// <remarks>Might be interesting for debugging purposes</remarks>
      public string Source
      {
         get { return m_Source; }
      }

      /// <summary>
      /// Gets the event message
      /// </summary>
      public string Text
      {
         get { return m_Text; }
      }
   }
}
