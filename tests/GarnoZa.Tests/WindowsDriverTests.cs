using FlaUI.Core.WindowsAPI;
using GarnoZa.Core.Drivers;
using GarnoZa.Driver.Windows;

namespace GarnoZa.Tests;

public sealed class WindowsDriverTests
{
    /// <summary>
    /// Key words match regardless of case and accept short aliases. A single letter or digit maps
    /// to its KEY_ code.
    /// </summary>
    [Theory]
    [InlineData("Enter", VirtualKeyShort.RETURN)]
    [InlineData("esc", VirtualKeyShort.ESCAPE)]
    [InlineData("Del", VirtualKeyShort.DELETE)]
    [InlineData("ctrl", VirtualKeyShort.CONTROL)]
    [InlineData("s", VirtualKeyShort.KEY_S)]
    [InlineData("7", VirtualKeyShort.KEY_7)]
    [InlineData("F5", VirtualKeyShort.F5)]
    [InlineData("prior", VirtualKeyShort.PRIOR)]
    public void ParseKey_reads_key_words_letters_digits_and_function_keys(string key, VirtualKeyShort expected) =>
        Assert.Equal(expected, WindowsUiDriver.ParseKey(key));

    /// <summary>
    /// An unknown word raises UiDriverException, but an F-number beyond the enum raises exactly
    /// ArgumentException.
    /// </summary>
    [Fact]
    public void ParseKey_rejects_unknown_keys()
    {
        Assert.Contains("unknown key 'Hyper'", Assert.Throws<UiDriverException>(() => WindowsUiDriver.ParseKey("Hyper")).Message);
        Assert.Throws<ArgumentException>(() => WindowsUiDriver.ParseKey("F99"));
    }
}
