using System.Collections.Specialized;
using Xunit;

namespace VALMEBEX.Server.Tests
{
    public class ParameterArgsTests
    {
        class Args : ParameterArgs
        {
            public override NameValueCollection Parameters { get; set; }
        }

        [Fact]
        public void GetParameterReadsByIndexNameAndType()
        {
            var args = new Args { Parameters = new NameValueCollection { { "a", "x" }, { "n", "42" } } };

            Assert.Equal("x", args.GetParameter(0));
            Assert.Equal("42", args.GetParameter("n"));
            Assert.Equal(42, args.GetParameter<int>("n"));
        }
    }
}
