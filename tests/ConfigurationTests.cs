/*
 * Checks that a RegistryKey subclass takes its RegValue defaults when its key does not exist yet,
 * and that a new instance reads back written values, including a DWord into a long property.
 */
using System;
using Configuration;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class ConfigurationTests
    {
        class Settings : Configuration.RegistryKey
        {
            public Settings(string name) : base(name) { }

            [RegValue("SizeMB", 16, RegistryValueKind.DWord)]
            public long SizeMB { get; set; }
            [RegValue("Address", "", RegistryValueKind.String)]
            public string Address { get; set; }
        }

        [Fact]
        public void ReadTakesDefaultsForAMissingKeyAndConvertsDWords()
        {
            // A new GUID under HKCU makes sure the key is missing on the first Read.
            string key = @"HKEY_CURRENT_USER\Software\SuiteTests\" + Guid.NewGuid().ToString("N");
            var settings = new Settings(key);
            settings.Read();
            Assert.Equal(16L, settings.SizeMB);
            Assert.Equal("", settings.Address);

            settings.SizeMB = 32;
            settings.Address = "pbx.local";
            settings.Write();
            var reread = new Settings(key);
            reread.Read();
            Assert.Equal(32L, reread.SizeMB);
            Assert.Equal("pbx.local", reread.Address);
        }
    }
}
