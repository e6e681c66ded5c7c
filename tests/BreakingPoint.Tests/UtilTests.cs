using System;
using System.Linq;
using System.Text;
using Xunit;

namespace BreakingPoint.Tests
{
    public class UtilTests
    {
        [Fact]
        public void ByteToString_TakesEncodingFromByteOrderMark()
        {
            Assert.Equal("Zoë", TextUtil.ByteToString(Encoding.UTF8.GetBytes("Zoë")));
            byte[] utf16 = new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("Zoë")).ToArray();
            Assert.Equal("Zoë", TextUtil.ByteToString(utf16));
        }

        [Fact]
        public void ByteToStringLines_SplitsEveryLineEnd()
        {
            Assert.Equal(new[] { "a", "b", "", "c" }, TextUtil.ByteToStringLines(Encoding.UTF8.GetBytes("a\nb\r\n\rc\n")));
            Assert.Empty(TextUtil.ByteToStringLines(new byte[0]));
        }

        [Fact]
        public void BuildUri_AddsHttpToBareHosts()
        {
            Assert.Equal("https://launcher.example/a", UriUtil.BuildUri("https://launcher.example/a").ToString());
            Assert.Equal("http://launcher.example/a", UriUtil.BuildUri("launcher.example/a").ToString());

            Uri uri;
            Assert.False(UriUtil.TryBuildUri("exa mple.com", out uri));
            Assert.Null(uri);
        }
    }
}
