/*
 * Tests UniqueStringHelper, which rewrites repeated strings with a counter, GUID or UTC timestamp
 * substituted for each asterisk of a mask, either appended or prepended. The tests also cover how
 * tracking is forgotten and how a bad mask is rejected. The second class round-trips a looped
 * object graph through JsonSerializer and checks the SqlHelper LIKE escaping.
 */
using Common.Utilities;
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace CommonUtilities.Tests
{
    public class UniqueStringHelperTests
    {
        [Fact]
        public void DuplicateCount_AppendsCountBeforeExtension()
        {
            var h = new UniqueStringHelper();
            // The first occurrence comes back unchanged. Later ones get " (n)" inserted before the
            // extension, and a name without an extension, like "b", is simply appended to.
            Assert.Equal(new[] { "a.txt", "a (1).txt", "a (2).txt", "b" },
                new[] { h.TrackAndEnsureUnique("a.txt"), h.TrackAndEnsureUnique("a.txt"), h.TrackAndEnsureUnique("a.txt"), h.TrackAndEnsureUnique("b") });
        }

        [Fact]
        public void Guid_Prepend_GivesDistinctMarkers()
        {
            var h = new UniqueStringHelper(UniqueStringHelper.Differentiator.Guid, "*_", UniqueStringHelper.Behaviour.Prepend);
            h.TrackAndEnsureUnique("f.doc");
            var one = h.TrackAndEnsureUnique("f.doc");
            var two = h.TrackAndEnsureUnique("f.doc");
            // The first call left "f.doc" unchanged. A repeat gets a 36-character hyphenated GUID
            // plus "_" from the mask "*_", placed before the name.
            Assert.Matches("^[0-9a-f-]{36}_f\\.doc$", one);
            Assert.NotEqual(one, two);
        }

        [Fact]
        public void UtcDateTime_Append_ReplacesEveryAsterisk()
        {
            var h = new UniqueStringHelper(UniqueStringHelper.Differentiator.UtcDateTime, "[*|*]", UniqueStringHelper.Behaviour.Append);
            h.TrackAndEnsureUnique("r");
            // The backreference \1 proves both asterisks of "[*|*]" receive the same timestamp,
            // which ends in "Z".
            var m = Regex.Match(h.TrackAndEnsureUnique("r"), @"^r\[(.+Z)\|\1\]$");
            Assert.True(m.Success);
            // The timestamp must parse and lie within one minute before now.
            Assert.InRange(DateTime.UtcNow - DateTime.Parse(m.Groups[1].Value).ToUniversalTime(), TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void ResetTracking_ForgetsOneOrAllValues()
        {
            var h = new UniqueStringHelper();
            h.TrackAndEnsureUnique("a");
            h.TrackAndEnsureUnique("b");
            h.ResetTracking("a");
            Assert.Equal("a", h.TrackAndEnsureUnique("a"));
            // Resetting only "a" leaves "b" tracked, so "b" still counts as a repeat.
            Assert.Equal("b (1)", h.TrackAndEnsureUnique("b"));
            h.ResetTracking();
            Assert.Equal("b", h.TrackAndEnsureUnique("b"));
        }

        [Fact]
        public void MaskWithoutAsterisk_IsRefused()
        {
            // A mask with no asterisk has nowhere to put the differentiator, so the constructor
            // rejects it.
            var ex = Assert.Throws<ArgumentException>(() => new UniqueStringHelper(UniqueStringHelper.Differentiator.DuplicateCount, "(n)", UniqueStringHelper.Behaviour.Append));
            Assert.Equal("value_mask", ex.ParamName);
        }
    }

    public class JsonAndSqlTests
    {
        public class Node
        {
            public string Name;
            public Node Next;
        }

        [Fact]
        public void Json_RoundTripsGraphWithLoop()
        {
            var a = new Node { Name = "a" };
            a.Next = new Node { Name = "b", Next = a };
            // The graph loops a → b → a. Serializing must not recurse forever.
            var back = JsonSerializer.Deserialize<Node>(JsonSerializer.GetAsJson(a));
            Assert.Equal("a", back.Name);
            Assert.Equal("b", back.Next.Name);
            // The back-reference to "a" is dropped, not restored, so b's Next comes back null.
            Assert.Null(back.Next.Next);
        }

        [Fact]
        public void BackslashEscapeLikeParameter_EscapesBracketsAndUnderscore()
        {
            // "[" and "]" are escaped with a backslash, while "_" and "%" are wrapped in brackets:
            // "p[1]_x%" becomes "p\[1\][_]x[%]".
            Assert.Equal(@"p\[1\][_]x[%]", SqlHelper.BackslashEscapeLikeParameter("p[1]_x%"));
        }
    }
}
