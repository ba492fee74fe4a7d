/*
 * Drives a TargetForm through its buttons and checks the values it keeps in this process's own
 * memory. Each test opens a shown form and reads the address file as name=hex lines once the form
 * is up. It then reads or writes those addresses directly with Marshal, so raw memory and the
 * label text must agree. Mana is reached through one extra pointer. The last test replaces the
 * address file with a directory to check that value updates do not depend on that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace MemoryTarget.Tests
{
    public class TargetFormTests
    {
        /// <summary>
        /// Read by Addresses, and replaced by a same-named directory in the last test.
        /// </summary>
        private static readonly string AddressFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MemoryTarget_addresses.txt");

        /// <summary>
        /// Close runs in finally, so a failed assertion still closes the shown window before the
        /// next test.
        /// </summary>
        private static void WithForm(Action<TargetForm> test)
        {
            var form = new TargetForm();
            form.Show();
            try
            {
                test(form);
            }
            finally
            {
                form.Close();
            }
        }

        private static Label LabelStarting(Form form, string start)
        {
            // Single throws if no label, or more than one, starts with the prefix, so each prefix
            // must pick out exactly one label.
            return form.Controls.OfType<Label>().Single(l => l.Text.StartsWith(start));
        }

        private static void Click(Form form, string text, int times = 1)
        {
            var button = form.Controls.OfType<Button>().Single(b => b.Text == text);
            for (var i = 0; i < times; i++)
            {
                button.PerformClick();
            }
        }

        /// <summary>
        /// Each nonblank line is split at '=' and its right side is parsed as hex, so 'Gold=1A2B'
        /// gives 0x1A2B. A duplicate name makes ToDictionary throw.
        /// </summary>
        private static Dictionary<string, IntPtr> Addresses()
        {
            return File.ReadAllLines(AddressFile).Where(l => l.Length > 0)
                .ToDictionary(l => l.Split('=')[0], l => new IntPtr(Convert.ToInt64(l.Split('=')[1], 16)));
        }

        private static float Mana(Dictionary<string, IntPtr> addresses)
        {
            // ManaPointer holds a pointer. The mana float sits 0x10 bytes into the block it points
            // to, and is read as raw int bits and reinterpreted as a float.
            var player = Marshal.ReadIntPtr(addresses["ManaPointer"]);
            return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(player, 0x10)), 0);
        }

        [Fact]
        public void StartShowsAddressesValuesButtonsAndTypeBox()
        {
            WithForm(delegate(TargetForm form)
            {
                var info = LabelStarting(form, "Process: MemoryTarget.exe").Text;
                foreach (var address in Addresses().Values)
                {
                    // Each address must appear in the process label as 0x plus unpadded uppercase
                    // hex.
                    Assert.Contains("0x" + address.ToInt64().ToString("X"), info);
                }
                Assert.Equal("Health 1000 / 1000     Mana 75.5     Gold 50", LabelStarting(form, "Health ").Text);
                Assert.Equal(new[] { "Health -100", "Health +100", "Mana -10", "Gold +1" }, form.Controls.OfType<Button>().Select(b => b.Text));
                Assert.IsType<TextBox>(form.Controls["typeBox"]);
            });
        }

        [Fact]
        public void AddressesHoldTheValuesAndFollowClicks()
        {
            WithForm(delegate(TargetForm form)
            {
                var addresses = Addresses();
                Assert.Equal(1000, Marshal.ReadInt32(addresses["Health"]));
                Assert.Equal(1000, Marshal.ReadInt32(addresses["MaxHealth"]));
                Assert.Equal(50, Marshal.ReadInt32(addresses["Gold"]));
                Assert.Equal(75.5f, Mana(addresses));

                Click(form, "Health -100");
                Click(form, "Mana -10");
                Click(form, "Gold +1");
                Assert.Equal(900, Marshal.ReadInt32(addresses["Health"]));
                Assert.Equal(65.5f, Mana(addresses));
                Assert.Equal(51, Marshal.ReadInt32(addresses["Gold"]));
                Assert.Equal("Health 900 / 1000     Mana 65.5     Gold 51", LabelStarting(form, "Health ").Text);
            });
        }

        [Fact]
        public void ButtonsChangeValuesWithinTheirBounds()
        {
            WithForm(delegate(TargetForm form)
            {
                var addresses = Addresses();
                var health = addresses["Health"];

                // Health -100 stops at 0, Health +100 raises by 100 and stops at max health.
                Marshal.WriteInt32(health, 50);
                // The click starts from the value written straight to memory. From 50, -100 gives
                // 0 rather than -50, and from 950, +100 gives the max of 1000.
                Click(form, "Health -100");
                Assert.Equal(0, Marshal.ReadInt32(health));
                Click(form, "Health +100");
                Assert.Equal(100, Marshal.ReadInt32(health));
                Marshal.WriteInt32(health, 950);
                Click(form, "Health +100");
                Assert.Equal(1000, Marshal.ReadInt32(health));

                // Mana -10 stops at 0.
                Click(form, "Mana -10", 8);
                // Mana drops 10 per click from 75.5, so 7 clicks reach 5.5 and the 8th stops at 0,
                // which the label shows as 0.
                Assert.Equal(0f, Mana(addresses));
                Assert.Equal("Health 1000 / 1000     Mana 0     Gold 50", LabelStarting(form, "Health ").Text);
            });
        }

        [Fact]
        public void UnwritableAddressFileStillUpdatesValues()
        {
            // File.Delete does not throw if the file is missing. The directory of the same name
            // makes any write to that path fail.
            File.Delete(AddressFile);
            Directory.CreateDirectory(AddressFile);
            try
            {
                WithForm(delegate(TargetForm form)
                {
                    Click(form, "Gold +1");
                    Assert.Equal("Health 1000 / 1000     Mana 75.5     Gold 51", LabelStarting(form, "Health ").Text);
                });
            }
            finally
            {
                // Removes the directory so later tests can read the address file again.
                Directory.Delete(AddressFile);
            }
        }
    }
}
