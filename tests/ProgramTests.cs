/*
 * Exercises the program end to end. It checks that Main opens the window with its File menu and
 * that a saved calibration loads back unchanged. It checks that loads are refused for a wrong
 * version string, a missing file and a truncated file, and that the Helper block is filled and
 * freed. Arrays and Filled reach CalDataSet's fields by reflection, so every array can be seeded
 * and compared. LoadShowing dismisses and checks the box a failed load shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VNAR3;
using Xunit;

public class ProgramTests
{
    private static double[][] Arrays(CalDataSet cal)
    {
        // Every non-public instance field is cast to double[], so a field of another type would
        // make this throw.
        return typeof(CalDataSet).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Select(f => (double[]) f.GetValue(cal)).ToArray();
    }

    private static CalDataSet Filled(double seed)
    {
        CalDataSet cal = new CalDataSet();
        double[][] arrays = Arrays(cal);
        for (int a = 0; a < arrays.Length; a++)
        {
            for (int i = 0; i < 0x400; i++)
            {
                // Each slot gets a distinct value: seed 0.5, array 2, index 7 gives 20007.5. A
                // swapped array or a shifted index therefore shows up in the comparison.
                arrays[a][i] = seed + a * 10000 + i;
            }
        }
        return cal;
    }

    /// <summary>
    /// Loads through Module1, closing the message box that the load shows, and checks its caption.
    /// </summary>
    private static bool LoadShowing(string path, CalDataSet cal, string caption)
    {
        string seen = null;
        // The timer's Tick runs on the message loop of the modal box, taking the caption of the
        // first form in Application.OpenForms and closing it.
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form form in Application.OpenForms)
            {
                seen = form.Text;
                form.Close();
                return;
            }
        };
        timer.Start();
        bool loaded = Module1.LoadCalDataSet(new OpenFileDialog { FileName = path }, cal);
        timer.Stop();
        // If no form appeared, seen stays null and this assertion fails.
        Assert.Equal(caption, seen);
        return loaded;
    }

    [Fact]
    public void MainOpensTheMainWindowWithItsFileMenu()
    {
        string[] items = null;
        EventHandler idle = null;
        // Idle fires once the message loop started by Main is running. The handler unsubscribes
        // first so it runs only once, then reads the menu texts and closes the window, letting
        // Main return.
        idle = (s, e) =>
        {
            Application.Idle -= idle;
            Form1 form = (Form1) Application.OpenForms[0];
            items = form.Menu.MenuItems[0].MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray();
            form.Close();
        };
        Application.Idle += idle;
        Assert.Equal(0, Module1.Main(new[] { "-a", "b" }));
        Assert.Equal(new[] { "&Load Fixture Cal...", "&Save Fixture Cal..." }, items);
    }

    [Fact]
    public void SavedCalibrationLoadsBackEqual()
    {
        string path = Path.GetTempFileName();
        CalDataSet saved = Filled(0.5);
        // The dialogs are never shown; only their FileName is set.
        Module1.SaveCalDataSet(new SaveFileDialog { FileName = path }, saved);
        CalDataSet loaded = new CalDataSet();
        Assert.True(Module1.LoadCalDataSet(new OpenFileDialog { FileName = path }, loaded));
        Assert.Equal(Arrays(saved), Arrays(loaded));
        File.Delete(path);
    }

    [Fact]
    public void LoadRejectsWrongVersionMissingAndShortFiles()
    {
        string path = Path.GetTempFileName();
        using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
        {
            // BinaryWriter.Write(string) writes a length prefix before the text. Fourteen times
            // 1024 doubles follow: a full-size body under a different header.
            writer.Write("VNA Calibration Data Set Version 2.0.0");
            for (int i = 0; i < 14 * 0x400; i++)
            {
                writer.Write(1.0);
            }
        }
        CalDataSet cal = Filled(0.25);
        // The rejected load must leave the target untouched, which the comparison with a fresh
        // Filled(0.25) checks.
        Assert.False(LoadShowing(path, cal, "Error"));
        Assert.Equal(Arrays(Filled(0.25)), Arrays(cal));

        Assert.False(LoadShowing(path + ".missing", cal, "Fixture Cal File Not Found"));

        using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
        {
            // The header is right, but the body holds only one double, far short of 14336, so the
            // load must fail.
            writer.Write("VNA Calibration Data Set Version 1.0.0");
            writer.Write(1.0);
        }
        Assert.False(LoadShowing(path, cal, "Fixture Cal Data Error"));
        File.Delete(path);
    }

    [Fact]
    public unsafe void ConstructHelperFillsItsSlotsAndDeleteHelperFreesThem()
    {
        // Module1.@new returns raw memory the size of ten slots. Slot 8 is preset so the test can
        // confirm ConstructHelper leaves it alone.
        Helper* helper = (Helper*) Module1.@new((uint) sizeof(Helper));
        void** slots = (void**) helper;
        slots[8] = (void*) 0x1234;
        Assert.True(Module1.ConstructHelper(helper) == helper);
        HashSet<IntPtr> blocks = new HashSet<IntPtr>();
        // Slots 0 to 7 and 9 must hold nine distinct pointers, since a duplicate makes HashSet.Add
        // return false.
        foreach (int slot in new[] { 0, 1, 2, 3, 4, 5, 6, 7, 9 })
        {
            Assert.True(blocks.Add((IntPtr) slots[slot]));
        }
        Assert.True(slots[8] == (void*) 0x1234);
        // With flag 0 the same block comes back and is then released separately with delete. The
        // second helper takes flag 1 and is not passed to delete afterwards.
        Assert.True(Module1.DeleteHelper(helper, 0) == helper);
        Module1.delete(helper);
        Helper* second = Module1.ConstructHelper((Helper*) Module1.@new((uint) sizeof(Helper)));
        Assert.True(Module1.DeleteHelper(second, 1) == second);
    }
}
