/*
 * Checks that PostMessage.Frame holds the full text of postmessage.js, read from the source tree,
 * and contains no "{!" sequence.
 */
using System;
using System.IO;
using Xunit;

namespace VALMEBEX.Server.Tests
{
    public class PostMessageTests
    {
        [Fact]
        public void FrameHoldsItsImportsInPlace()
        {
            var script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/PostMessage/postmessage.js"));

            Assert.Contains(script, PostMessage.Frame);
            Assert.DoesNotContain("{!", PostMessage.Frame);
        }
    }
}
