/*
 * Checks Config against this test program's App.config: a missing setting returns its default
 * converted to the asked type, one setting converts to both Int and Long, a ';' list splits into
 * its items, and an encrypted setting decrypts.
 */
using DaldeVia;
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SettingsAreConvertedSplitAndDecrypted()
        {
            // MyService unboxes the Interval as a long, with an int default.
            Assert.Equal(42L, (long)Config.GetValue("NoSuchSetting", 42, Config.ConfigValueType.Long));
            // The setting's text replaces the default, and the same text converts to either long
            // or int.
            Assert.Equal(2L, (long)Config.GetValue("Interval", 10, Config.ConfigValueType.Long));
            Assert.Equal(2, (int)Config.GetValue("Interval", 10, Config.ConfigValueType.Int));
            Assert.Equal(new List<string> { "first", "second", "third" }, Config.GetMultiValue("List"));
            Assert.Empty(Config.GetMultiValue("NoSuchSetting"));
            // The decrypted Password setting must equal this exact text.
            Assert.Equal("Stand-in.Dc.2026", Config.GetValue("Password", "", Config.ConfigValueType.String, "<password-decryption-key>"));
        }
    }
}
