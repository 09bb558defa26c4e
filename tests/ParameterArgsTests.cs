/*
 * Checks how ParameterArgs reads its Parameters collection: by position or by name, converted to a
 * requested type. A null collection gives null or the type's default, and text that cannot be
 * converted raises FormatException.
 */
using System;
using System.Collections.Specialized;
using Xunit;

namespace VALMEBEX.Server.Tests
{
    public class ParameterArgsTests
    {
        /// <summary>
        /// Only overrides Parameters with a settable property, so the base class's readers can be
        /// tested directly.
        /// </summary>
        class Args : ParameterArgs
        {
            public override NameValueCollection Parameters { get; set; }
        }

        /// <summary>
        /// Builds args with one parameter named "v", so each conversion test supplies just the
        /// text.
        /// </summary>
        static Args With(string value)
        {
            return new Args { Parameters = new NameValueCollection { { "v", value } } };
        }

        [Fact]
        public void GetParameterReadsByIndexNameAndType()
        {
            var args = new Args { Parameters = new NameValueCollection { { "a", "x" }, { "n", "42" } } };

            // Index 0 is the first pair added, "a", so position and name reach the same
            // collection.
            Assert.Equal("x", args.GetParameter(0));
            Assert.Equal("42", args.GetParameter("n"));
            Assert.Equal(42, args.GetParameter<int>("n"));
        }

        [Fact]
        public void NullParametersGiveNullAndDefault()
        {
            // Parameters is left null.
            var args = new Args();

            Assert.Null(args.GetParameter(0));
            Assert.Null(args.GetParameter("a"));
            // Nothing to read gives default(int), 0, rather than an exception.
            Assert.Equal(0, args.GetParameter<int>(0));
            Assert.Equal(0, args.GetParameter<int>("a"));
        }

        [Fact]
        public void BoolReadsWordsAndDigitsInAnyCase()
        {
            // Bool accepts yes/no and true/false words in any case, and digits such as "0".
            Assert.True(With("YES").GetParameter<bool>("v"));
            Assert.False(With("No").GetParameter<bool>("v"));
            Assert.True(With("True").GetParameter<bool>("v"));
            Assert.False(With("0").GetParameter<bool>("v"));
        }

        [Fact]
        public void EnumAndGuidAreParsed()
        {
            var guid = Guid.NewGuid();

            Assert.Equal(SessionAccessLevel.ReadWrite, With("ReadWrite").GetParameter<SessionAccessLevel>("v"));
            // The text "1" is read as the enum's numeric value, which the test expects to be
            // ReadOnly.
            Assert.Equal(SessionAccessLevel.ReadOnly, With("1").GetParameter<SessionAccessLevel>("v"));
            Assert.Equal(guid, With(guid.ToString()).GetParameter<Guid>("v"));
        }

        [Fact]
        public void UnreadableTextThrowsFormatException()
        {
            // "x" cannot be read as an int.
            Assert.Throws<FormatException>(() => With("x").GetParameter<int>("v"));
        }
    }
}
