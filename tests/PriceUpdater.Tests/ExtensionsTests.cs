/*
 * Unit tests for sequence and string extension methods: dropping the last element, the default
 * value of a type, trimming a string suffix and trimming every list element in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriceUpdater.Processor.Data;
using Xunit;

namespace PriceUpdater.Tests
{
  public class ExtensionsTests
  {
    [Fact]
    public void TakeAllButLastLeavesOutOnlyTheLastElement()
    {
      Assert.Equal(new[] { "a", "b" }, new[] { "a", "b", "c" }.TakeAllButLast());
      Assert.Empty(new[] { "a" }.TakeAllButLast());
      // An empty input gives an empty result.
      Assert.Empty(new string[0].TakeAllButLast());
    }

    [Fact]
    public void GetDefaultGivesZeroForValueTypesAndNullForReferenceTypes()
    {
      Assert.Equal(0, typeof(int).GetDefault());
      Assert.Equal(DateTime.MinValue, typeof(DateTime).GetDefault());
      Assert.Null(typeof(string).GetDefault());
    }

    [Fact]
    public void TrimEndWithAStringRemovesTheSuffixOnce()
    {
      // Only one "0" is removed, unlike char-based TrimEnd, which strips every trailing match.
      Assert.Equal("1230", "12300".TrimEnd("0"));
      Assert.Equal("a=1 AND b=2", "a=1 AND b=2 AND ".TrimEnd(" AND "));
      Assert.Equal("abc", "abc".TrimEnd("x"));
    }

    [Fact]
    public void TrimAllTrimsEveryElementInPlace()
    {
      var spaces = new List<string> { " a ", "b  ", "c" };
      spaces.TrimAll();
      Assert.Equal(new[] { "a", "b", "c" }, spaces);

      var zeros = new List<string> { "0120", "00" };
      zeros.TrimAll(new[] { '0' });
      // "00" becomes an empty string because each of its characters is trimmed.
      Assert.Equal(new[] { "12", "" }, zeros);
    }
  }
}
