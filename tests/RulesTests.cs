/*
 * Tests that the release picker keeps its selection by id and holds its page in range, that bad
 * install configs and installer entries are refused with InvalidDataException, and that
 * MountService.Plan turns an entry into a start plan. The picker is driven through its protected
 * key and mouse handlers, with no window shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using QuickInstall;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Each call makes new Release objects, so Assert.Same can tell a selection that followed an id
    /// to a new list from one that kept the old object.
    /// </summary>
    static Release[] Releases(params string[] ids) { return ids.Select(id => new Release { Id = id, Name = "v" + id, Size = 1, Ready = true }).ToArray(); }
    /// <summary>
    /// Invoke on the Control method still dispatches to the picker's override, so this runs its own
    /// OnKeyDown or OnMouseDown without a message loop.
    /// </summary>
    static void Raise(Control control, string method, EventArgs args) { typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args }); }

    [Fact]
    public void PickerKeepsSelectionByIdAndClampsPages()
    {
        // The fixed 300x400 size sets how many rows and columns a page holds, which the Right-key
        // and click steps below depend on.
        using (ReleasePicker picker = new ReleasePicker { Size = new System.Drawing.Size(300, 400) }) {
            Release[] many = Releases(Enumerable.Range(0, 60).Select(i => i.ToString()).ToArray());
            picker.SetItems(many);
            Assert.Same(many[0], picker.Selected);
            Assert.True(picker.PageCount > 1);
            // Overshooting in either direction clamps to the last page or to page 1 rather than
            // throwing.
            picker.MovePage(100);
            Assert.Equal(picker.PageCount, picker.Page);
            picker.MovePage(-100);
            Assert.Equal(1, picker.Page);
            // One column at this width, so Right jumps a whole page and the page follows.
            Raise(picker, "OnKeyDown", new KeyEventArgs(Keys.Down));
            Assert.Same(many[1], picker.Selected);
            Raise(picker, "OnKeyDown", new KeyEventArgs(Keys.Right));
            Assert.Equal(2, picker.Page);
            // The top cell of page 2 is the item just before the one Right landed on (1 + rows).
            int landed = Array.IndexOf(many, picker.Selected);
            Raise(picker, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 30, 5, 0));
            Assert.Same(many[landed - 1], picker.Selected);
            Release kept = picker.Selected;
            // The kept id now sits at index 1 of new objects, so the selection must follow the id,
            // not the position or the old instance.
            Release[] refreshed = Releases("x", kept.Id);
            picker.SetItems(refreshed);
            Assert.Same(refreshed[1], picker.Selected);
            // Fewer items than the page shown pulls the page back into range.
            Assert.Equal(1, picker.Page);
            // When no id matches, the first item is taken.
            picker.SetItems(Releases("y", "z"));
            Assert.Equal("y", picker.Selected.Id);
            picker.SetItems(new Release[0]);
            Assert.Null(picker.Selected);
            // An empty list still counts as one page, not zero.
            Assert.Equal(1, picker.PageCount);
        }
    }
}

public class ValidationTests
{
    /// <summary>
    /// A config that passes Validate; each case below changes one field of a fresh copy, so every
    /// throw comes from that one change.
    /// </summary>
    static InstallConfig Config() { return new InstallConfig { FileId = "f", FileName = "image.iso", Size = 10, Sha1 = new string('a', 40) }; }

    [Fact]
    public void ConfigAndEntryRejectWhatTheyMust()
    {
        EngineConfig.Validate(Config());
        Action<InstallConfig>[] broken = {
            c => c.Size = 0, c => c.FileId = "", c => c.FileName = "dir/image.iso", c => c.FileName = "image.img",
            c => c.Sha1 = new string('a', 39), c => c.Sha1 = new string('g', 40), c => c.Entry = "../setup.exe",
        };
        foreach (Action<InstallConfig> breakIt in broken) {
            InstallConfig config = Config();
            breakIt(config);
            Assert.Throws<InvalidDataException>(() => EngineConfig.Validate(config));
        }
        Assert.Throws<InvalidDataException>(() => EngineConfig.Validate(null));
        // A blank entry, a rooted or drive-relative path, a non-.exe file, a parent step and an
        // empty segment are each refused.
        foreach (string entry in new[] { " ", "/setup.exe", "C:setup.exe", "setup.bat", "a/../setup.exe", "a//setup.exe" })
            Assert.Throws<InvalidDataException>(() => PackageIO.ValidateEntry(entry));
        // A forward slash is accepted and comes back as a backslash.
        Assert.Equal("bin\\setup.exe", PackageIO.ValidateEntry("bin/setup.exe"));
    }

    [Fact]
    public void PlanOpensTheInstallerOnTheVolume()
    {
        // A temporary folder acts as the volume root, so Plan is checked without mounting
        // anything.
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        try {
            // A null entry falls back to setup.exe, which does not exist yet, hence
            // FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => MountService.Plan(root, null));
            File.WriteAllText(Path.Combine(root, "setup.exe"), "");
            File.WriteAllText(Path.Combine(root, "bin", "run.exe"), "");
            var plan = MountService.Plan(root, "");
            Assert.Equal(Path.Combine(root, "setup.exe"), plan.FileName);
            Assert.Equal(root, plan.WorkingDirectory);
            // The working directory is the folder of the entry, not the volume root.
            plan = MountService.Plan(root, "bin\\run.exe");
            Assert.Equal(Path.Combine(root, "bin"), plan.WorkingDirectory);
            // The parent step is refused by entry validation before any file lookup.
            Assert.Throws<InvalidDataException>(() => MountService.Plan(root, "../setup.exe"));
        } finally { Directory.Delete(root, true); }
    }
}
