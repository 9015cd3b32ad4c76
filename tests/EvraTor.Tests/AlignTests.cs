/*
 * Checks that ColumnAligner.Align pads text so a token lines up across lines, and makes no change
 * when the token appears only in a string or comment.
 */
using EvraTor.Align;
using Xunit;

namespace EvraTor.Tests
{
    public class AlignTests
    {
        [Fact]
        public void AlignOn_lines_up_the_token_across_the_lines()
        {
            var result = ColumnAligner.Align("SET @a = 1\nSET @longer = 2", "=");

            Assert.True(result.Changed);
            // Only the shorter first line moves: it gets five extra spaces before the =.
            Assert.Equal(1, result.LinesAligned);
            Assert.Equal("SET @a      = 1\nSET @longer = 2", result.Text);
        }

        [Fact]
        public void AlignOn_leaves_text_alone_when_the_token_is_only_in_a_comment_or_string()
        {
            const string text = "SELECT 'a = b'\n-- x = y\nSELECT 1";

            var result = ColumnAligner.Align(text, "=");

            Assert.False(result.Changed);
            Assert.Equal(text, result.Text);
        }
    }
}
