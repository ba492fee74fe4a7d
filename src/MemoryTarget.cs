/*
 * Runs a small window that keeps game-like values in unmanaged memory at fixed addresses, so an
 * external memory reader can be tested against them. The constructor allocates three blocks, seeds
 * them and builds labels and buttons. Each button changes one value and then redraws.
 * RefreshDisplay shows the addresses and current values, and also writes the addresses to a text
 * file next to the executable. The blocks are freed when the form closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MemoryTarget
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new TargetForm());
        }
    }

    public class TargetForm : Form
    {
        /// <summary>
        /// Int32 health sits at offset 0, max health at 4 and gold at 8.
        /// </summary>
        private readonly IntPtr stats;
        private readonly IntPtr player;
        /// <summary>
        /// Holds a pointer to player, so mana is found by reading this pointer and adding 16, which
        /// is 0x10 and appears as "offset 10" in the info text.
        /// </summary>
        private readonly IntPtr root;
        private readonly Label info;
        private readonly Label values;

        public TargetForm()
        {
            stats = Marshal.AllocHGlobal(64);
            player = Marshal.AllocHGlobal(64);
            root = Marshal.AllocHGlobal(16);
            Marshal.WriteInt32(stats, 0, 1000);
            Marshal.WriteInt32(stats, 4, 1000);
            Marshal.WriteInt32(stats, 8, 50);
            WriteFloat(player, 16, 75.5f);
            // Storing player's address here builds the one-level pointer chain that the info text
            // describes.
            Marshal.WriteIntPtr(root, 0, player);

            Text = "MacroFoundry Memory Target";
            Width = 520;
            Height = 330;
            Font = new Font("Segoe UI", 10);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            info = new Label { Left = 12, Top = 10, Width = 480, Height = 120 };
            values = new Label { Left = 12, Top = 135, Width = 480, Height = 50, Font = new Font("Segoe UI", 12, FontStyle.Bold) };
            Controls.Add(info);
            Controls.Add(values);
            // Health floors at 0, so from 50 it becomes 0 rather than -50.
            AddButton("Health -100", 12, delegate { Marshal.WriteInt32(stats, 0, Math.Max(0, Marshal.ReadInt32(stats, 0) - 100)); });
            // Health is capped at the max-health value, so from 950 it becomes 1000 rather than
            // 1050.
            AddButton("Health +100", 132, delegate { Marshal.WriteInt32(stats, 0, Math.Min(Marshal.ReadInt32(stats, 4), Marshal.ReadInt32(stats, 0) + 100)); });
            AddButton("Mana -10", 252, delegate { WriteFloat(player, 16, Math.Max(0f, ReadFloat(player, 16) - 10f)); });
            AddButton("Gold +1", 372, delegate { Marshal.WriteInt32(stats, 8, Marshal.ReadInt32(stats, 8) + 1); });
            Controls.Add(new Label { Left = 12, Top = 248, Width = 120, Text = "Type-test box:" });
            Controls.Add(new TextBox { Left = 132, Top = 245, Width = 352, Name = "typeBox" });
            // The form is made taller after the text box is placed at top 245, so that the box
            // fits.
            Height = 380;
            RefreshDisplay();
            FormClosed += delegate { Marshal.FreeHGlobal(stats); Marshal.FreeHGlobal(player); Marshal.FreeHGlobal(root); };
        }

        private void AddButton(string text, int left, Action action)
        {
            var button = new Button { Text = text, Left = left, Top = 200, Width = 112, Height = 34 };
            // Redraws after every action, so the value label shows the new numbers.
            button.Click += delegate { action(); RefreshDisplay(); };
            Controls.Add(button);
        }

        /// <summary>
        /// Adds the offset to the base address, so base 0x1000 with offset 8 gives "0x1008".
        /// </summary>
        private static string Hex(IntPtr p, int off) { return "0x" + (p.ToInt64() + off).ToString("X"); }

        private void RefreshDisplay()
        {
            info.Text = "Process: MemoryTarget.exe  (" + (IntPtr.Size * 8) + "-bit)\n"
                + "Health:      address " + Hex(stats, 0) + "  (Int32)\n"
                + "Max health: address " + Hex(stats, 4) + "  (Int32)\n"
                + "Gold:          address " + Hex(stats, 8) + "  (Int32)\n"
                + "Mana:        pointer at " + Hex(root, 0) + ", then offset 10  (Float)\n"
                + "In MacroFoundry: Process = MemoryTarget.exe, Module = empty, Address = one of the above.";
            // Any exception from writing the file is swallowed, so the value label below is still
            // updated.
            try
            {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MemoryTarget_addresses.txt"),
                    "Health=" + Hex(stats, 0) + "\r\nMaxHealth=" + Hex(stats, 4) + "\r\nGold=" + Hex(stats, 8)
                    + "\r\nManaPointer=" + Hex(root, 0) + "\r\n");
            }
            catch (Exception) { }
            values.Text = "Health " + Marshal.ReadInt32(stats, 0) + " / " + Marshal.ReadInt32(stats, 4)
                + "     Mana " + ReadFloat(player, 16) + "     Gold " + Marshal.ReadInt32(stats, 8);
        }

        /// <summary>
        /// Stores the float's 32-bit pattern as an Int32, so the four bytes in memory are the IEEE
        /// single, and ReadFloat reverses this.
        /// </summary>
        private static void WriteFloat(IntPtr p, int off, float v)
        {
            Marshal.WriteInt32(p, off, BitConverter.ToInt32(BitConverter.GetBytes(v), 0));
        }

        private static float ReadFloat(IntPtr p, int off)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(p, off)), 0);
        }
    }
}
