/*
 * Pushes a HudDecodeLine's buffer into one TMP text, and skips the write when it is the same line
 * and its Version has not moved since the last push.
 */
using TMPro;

namespace TelviVia.Experience.UITheme
{
    // One TMP text with allocation-free updates for a decode line.
    internal sealed class HudDecodeText
    {
        readonly TMP_Text _text;
        HudDecodeLine _line;
        int _version;

        internal HudDecodeText(TMP_Text text)
        {
            _text = text;
            if (_text != null) _text.richText = true;   // the runs are painted as rich-text tags
        }

        internal void Write(HudDecodeLine line)
        {
            if (_text == null || line == null) return;
            // A different line object always writes, even if its Version happens to equal the one
            // cached here.
            if (ReferenceEquals(_line, line) && _version == line.Version) return;
            _line = line;
            _version = line.Version;
            _text.SetCharArray(line.Chars, 0, line.Length);
        }
    }
}
