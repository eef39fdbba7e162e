/*
 * Immutable log record holding a level, a source string and the text, fixed at construction and
 * only read afterward.
 */
namespace WelroVo.EventArguments
{
  public class LogEventArgs
  {
    private readonly int level;

    private readonly string source;

    private readonly string text;

    /// <summary>
    /// No values are checked, so source or text may be null.
    /// </summary>
    internal LogEventArgs(int level, string source, string text)
    {
      this.level = level;
      this.source = source;
      this.text = text;
    }

    public int Level
    {
      get
      {
        return this.level;
      }
    }

    public string Source
    {
      get
      {
        return this.source;
      }
    }

    public string Text
    {
      get
      {
        return this.text;
      }
    }
  }
}
