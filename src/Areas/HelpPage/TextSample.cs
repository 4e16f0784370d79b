/*
 * Wraps plain text used as a help-page sample; ToString returns the wrapped text unchanged.
 */
namespace LandeTo.Areas.HelpPage
{
    /// <summary>
    /// 文字範例
    /// </summary>
    public class TextSample
    {
        public TextSample(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
