using System.Reflection;
using Xunit;

namespace IFCMerge.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void UpdateNoticeNotesKeepTextThatTheServerWroteAsUnicodeEscapes()
        {
            // The notes are part of the signed text, so they must read back exactly as published.
            var parse = typeof(UpdateNotifier).GetMethod("ParseJson", BindingFlags.NonPublic | BindingFlags.Static);
            var info = (UpdateInfo)parse.Invoke(null, new object[] { "{\"version\":\"3.70\",\"notes\":\"Caf\\u00e9 \\u2013 faster merge\\nfixes\"}" });
            Assert.Equal("Caf\u00e9 \u2013 faster merge\nfixes", info.Notes);
        }
    }
}
