/*
 * Drives `MainForm` through its named controls against save and plugin files built byte by byte in
 * a fresh temp folder. Each test then checks the message box texts and the output files written
 * next to the input. `load` and `click` are the only way the tests reach the form. The static
 * builders nest: `fos` wraps change forms from `changeForm`, `player` joins `pre` and `face`, and
 * `plugin` wraps `record`s of `sub`records. `zlib` supplies the compressed variants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using FO4FaceRipper;
using Xunit;

// Each test fills the window's boxes and clicks its buttons; the message boxes that save shows are read and closed by a timer.
public class MainFormTests : IDisposable
{
    /// <summary>
    /// `player` ORs these with 0x22. The expected output of a reset keeps only 0x22, so resetting
    /// clears exactly these bits, while a copy sets them all.
    /// </summary>
    const uint faceFlags = 0x01000000 | 0x02000000 | 0x4800 | 0x1000; // gender, race, face, default outfit
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty folder.
    /// failedLoadLeavesRowUnloaded relies on that to count files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly MainForm form = new MainForm();

    /// <summary>
    /// The form must be shown so that it appears in `Application.OpenForms`, which `click` uses to
    /// tell it apart from message boxes.
    /// </summary>
    public MainFormTests() { Directory.CreateDirectory(dir); form.Show(); }

    public void Dispose() { form.Close(); Directory.Delete(dir, true); }

    [Theory, InlineData(false), InlineData(true)]
    public void loadsSaveCharacter(bool compressed)
    {
        // The same player is checked stored plainly (type 0x49) and zlib-compressed (type 0x89).
        Assert.Equal(new[] { "Successfully loaded face data." }, load("source", write("a.fos", fos("Nora", 2, player(2, "Nora", face(1), compressed))), "7"));
    }

    [Fact]
    public void dumpsSaveCharacterFace()
    {
        string file = write("a.fos", fos("Nora", 2, player(2, "Nora", face(1), false)));
        load("source", file, "7");
        Assert.Equal(new[] { "DONE" }, click("sourceDump"));
        // Each '~' is a line break, so "~~" is a blank line. The values trace back to face(1); for
        // example the bytes 0x40, 0x0A, 1 show up as hair color FORM 00000A01.
        Assert.Equal(("400007~~[Gender]~Female~~[RNAM: Race]~FORM: [00000013]~[ATKR: Attack Race]~FORM: [00000014]~~" +
            "[HCLF: Hair Color]~FORM: [00000A01]~~[QNAM: Skin Tone]~R: 0 G: 1 B: 0 A: 1~~[FTST: Texture]~FORM: [00000B01]~~" +
            "[PNAM: Head Parts]~FORM: [00000C01]~FORM: [0011CCBC]~~[MSDK: Keys]~01010000~[MSDV: Values]~0000803F~~" +
            "[FMRI|FMRS]~FMRI: 010F0000\tFMRS: " + new string('0', 72) + "~~" +
            "[TETI|TEND Incomplete]~TETI: 02000100\tTEND: 32~TETI: 01000101\tTEND: 19000200000000~~[MRSV]~01030000~~" +
            "[MWGT: Body Shape]~FLOAT: 1~FLOAT: 0.5~FLOAT: 0.25~~[DOFT: DEFAULT OUTFIT]~FORM: [00000D01]~").Split('~'),
            File.ReadAllLines(file + ".400007.txt"));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void loadsAndDumpsPluginNpc(bool compressed)
    {
        // The XXXX subrecord carries a 32-bit size (2) for the next subrecord, whose own 16-bit
        // size is 0. The dump shows DATA with length 2 and bytes 0102.
        byte[] npc = cat(sub("EDID", ascii("NP\0")), ascii("XXXX"), u16(4), u32(2), ascii("DATA"), u16(0), new byte[] { 1, 2 });
        // A different record comes first, so the loader has to find 01000800 by its ID. In the
        // compressed case it also has to inflate the data.
        string file = write("a.esp", plugin(record(0x01000801, sub("EDID", ascii("X")), false), record(0x01000800, npc, compressed)));
        Assert.Equal(new[] { "Successfully loaded plugin." }, load("source", file, "01000800"));
        Assert.Equal(new[] { "DONE" }, click("sourceDump"));
        Assert.Equal(new[] { "EDID | 3 | 4E5000", "XXXX | 4 | 2", "DATA | 2 | 0102" }, File.ReadAllLines(file + ".NPC.txt"));
    }

    [Fact]
    public void copiesFaceIntoSave()
    {
        // The donor is compressed and the target is not, so both storage forms get read.
        string source = write("a.fos", fos("Nate", 5, player(5, "Nate", face(1), true)));
        string target = write("b.fos", fos("Nora", 2, player(2, "Nora", face(2), false)));
        load("source", source, "7");
        load("target", target, "7");
        Assert.Equal(new[] { "DONE" }, click("copyFace"));
        // The result keeps Nora's own level and name prefix but carries face(1). It is written as
        // type 0x89 with 32-bit lengths and no compression, even though the target came in as type
        // 0x49.
        Assert.Equal(fos("Nora", 2, changeForm(0x400007, 0x89, 0x22 | faceFlags, cat(pre(2, "Nora"), face(1)), false)), File.ReadAllBytes(target + ".400007.fos"));
        click("sourceDump");
        load("target", target + ".400007.fos", "7");
        click("targetDump");
        // Reloading the written file and dumping it must give the same text as the donor's dump.
        Assert.Equal(File.ReadAllLines(source + ".400007.txt"), File.ReadAllLines(target + ".400007.fos.400007.txt"));
    }

    [Fact]
    public void copiesFaceIntoPluginNpc()
    {
        byte[] other = record(0x01000801, sub("EDID", ascii("X")), false);
        string[] old = { "PNAM", "PNAM", "HCLF", "DOFT", "FTST", "QNAM", "MSDK", "MSDV", "FMIN" };
        // Every old face subrecord holds 9, so any value that survives the copy is easy to spot.
        byte[] npc = cat(new[] { sub("EDID", ascii("NP\0")), sub("ACBS", new byte[20]), sub("RNAM", u32(0x13)) }.Concat(old.Select(t => sub(t, u32(9)))).ToArray());
        string target = write("a.esp", plugin(record(0x01000800, npc, true), other));
        load("source", write("a.fos", fos("Nora", 2, player(2, "Nora", face(1), false))), "7");
        load("target", target, "01000800");
        Assert.Equal(new[] { "DONE" }, click("copyFace"));
        // ACBS's first field becomes 5. DOFT keeps the target's 9 rather than the donor's outfit.
        // All other old face subrecords, FMIN included, are replaced or dropped. The record is
        // written back uncompressed.
        byte[] copied = cat(sub("EDID", ascii("NP\0")), sub("ACBS", cat(u32(5), new byte[16])), sub("RNAM", u32(0x13)), copiedFace(1, sub("DOFT", u32(9))));
        Assert.Equal(plugin(record(0x01000800, copied, false), other), File.ReadAllBytes(target + ".01000800.esp"));
    }

    [Theory, InlineData(true), InlineData(false)]
    public void copyingIntoBareNpcWritesEachSubrecordOnce(bool sourceHasFace)
    {
        byte[] start = cat(sub("EDID", ascii("NP\0")), sub("ACBS", new byte[20]));
        string target = write("a.esp", plugin(record(0x01000800, cat(start, sub("RNAM", u32(0x13)), sub("DNAM", u32(7))), false)));
        // Without a face, the player change form has only the flags 0x22 and the prefix.
        byte[] source = sourceHasFace ? player(2, "Nora", face(1), true) : changeForm(0x400007, 0x89, 0x22, pre(2, "Nora"), true);
        load("source", write("a.fos", fos("Nora", 2, source)), "7");
        load("target", target, "01000800");
        click("copyFace");
        // DNAM stays in place and the face follows it. A donor without a face adds no subrecords
        // but still sets ACBS to 4.
        byte[] copied = cat(sub("EDID", ascii("NP\0")), sub("ACBS", cat(u32(sourceHasFace ? 5 : 4), new byte[16])), sub("RNAM", u32(0x13)), sub("DNAM", u32(7)),
            sourceHasFace ? copiedFace(1, new byte[0]) : new byte[0]);
        Assert.Equal(plugin(record(0x01000800, copied, false)), File.ReadAllBytes(target + ".01000800.esp"));
    }

    [Fact]
    public void resetsSaveCharacterFace()
    {
        string target = write("a.fos", fos("Nora", 2, player(2, "Nora", face(1), true)));
        load("target", target, "7");
        Assert.Equal(new[] { "DONE" }, click("resetFace"));
        // Reset leaves only the prefix and the flags 0x22, written uncompressed with 32-bit
        // lengths.
        Assert.Equal(fos("Nora", 2, changeForm(0x400007, 0x89, 0x22, pre(2, "Nora"), false)), File.ReadAllBytes(target + ".400007.fos"));
    }

    [Theory]
    [InlineData("save", "zz", "Bad ID.")]
    [InlineData("save", "9", "Failed to read save.")]
    [InlineData("other name", "7", "Failed to decode face.")]
    [InlineData("other level", "7", "Failed to decode face.")]
    [InlineData("plugin", "01000802", "Failed to load plugin.")]
    [InlineData("empty path", "7", "")]
    public void failedLoadLeavesRowUnloaded(string kind, string id, string message)
    {
        // "zz" is not hex and so parses to 0. "9" names no change form. The "other" kinds make the
        // header's name or level differ from the player change form's. 01000802 is absent from the
        // plugin.
        byte[] bytes = kind == "plugin" ? plugin(record(0x01000800, sub("EDID", ascii("X")), false))
            : fos(kind == "other name" ? "Nate" : "Nora", kind == "other level" ? 3u : 2u, player(2, "Nora", face(1), false));
        string file = write(kind == "plugin" ? "a.esp" : "a.fos", bytes);
        // An empty path is expected to show no box at all, which joins to "".
        Assert.Equal(message, string.Join("|", load("source", kind == "empty path" ? "" : file, id)));
        Assert.Empty(click("sourceDump"));
        // The only file left in the folder is the input, so nothing was written.
        Assert.Single(Directory.GetFiles(dir));
    }

    List<string> load(string row, string file, string id)
    {
        // Controls are found by their designer names, e.g. "source" + "Path" gives sourcePath.
        form.Controls.Find(row + "Path", true)[0].Text = file;
        form.Controls.Find(row + "Id", true)[0].Text = id;
        return click(row + "Load");
    }

    List<string> click(string button)
    {
        var shown = new List<string>();
        // `PerformClick` runs the handler synchronously. While a modal box is up, its message loop
        // keeps this timer firing, so each box is read and closed. Boxes opened after the click
        // returns are not collected.
        using (var timer = new Timer { Interval = 20 })
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                {
                    // The boxes are forms with a private `msgbox_text` field, which is read by
                    // reflection.
                    shown.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
            timer.Start();
            ((Button)form.Controls.Find(button, true)[0]).PerformClick();
        }
        return shown;
    }

    string write(string name, byte[] bytes)
    {
        string file = Path.Combine(dir, name);
        File.WriteAllBytes(file, bytes);
        return file;
    }

    // A save: header, location table, two global tables, the change forms, then the other tables.
    static byte[] fos(string name, uint level, byte[] player)
    {
        // The name and level written here are what the save checks against the player change form.
        byte[] head = cat(ascii("FO4_SAVEGAME"), new byte[12], str(name), u32(level), str("Sanctuary"), str("1.0"), str("Human"), u16(0), new byte[16],
            u32(1), u32(1), new byte[4], new byte[] { 68 }, str("1.10"), u32(2), new byte[2]);
        byte[] forms = cat(changeForm(0x14, 0x01, 0, ascii("OTHER"), false), player, changeForm(0x400008, 0x09, 0, ascii("NPC"), false));
        // `t` skips the 100-byte location table (6 offsets, 12 bytes, the count 3, and 60 bytes),
        // so it lands on GLOBAL-1. Change forms start at t + 16, and `afterForms` is GLOBAL-3. For
        // a 200-byte head, t is 300 and the change forms start at 316.
        uint t = (uint)head.Length + 100;
        uint afterForms = t + 16 + (uint)forms.Length;
        // The 3 matches the three change forms in `forms`. Each ASCII tag marks where one offset
        // points.
        return cat(head, u32(afterForms + 8), u32(afterForms + 16), u32(t), u32(t + 8), u32(t + 16), u32(afterForms), new byte[12], u32(3), new byte[60],
            ascii("GLOBAL-1GLOBAL-2"), forms, ascii("GLOBAL-3FORMIDS!UNKNOWN3"));
    }

    static byte[] player(uint level, string name, byte[] face, bool compressed)
    {
        // In the type byte, bit 0x80 selects 32-bit lengths and bit 0x40 selects 16-bit lengths,
        // as `changeForm` shows.
        return changeForm(0x400007, (byte)(compressed ? 0x89 : 0x49), 0x22 | faceFlags, cat(pre(level, name), face), compressed);
    }

    /// <summary>
    /// The level and name here must agree with the header written by `fos`.
    /// </summary>
    static byte[] pre(uint level, string name) { return cat(new byte[6], u32(level), new byte[10], str(name)); }

    static byte[] changeForm(uint refid, byte type, uint flags, byte[] data, bool compressed)
    {
        byte[] stored = compressed ? zlib(data) : data;
        int size = compressed ? data.Length : 0;
        byte[] sizes = (type & 0xC0) == 0 ? new[] { (byte)stored.Length, (byte)size }
            : (type & 0xC0) == 0x40 ? cat(u16(stored.Length), u16(size)) : cat(u32(stored.Length), u32(size));
        // The ref ID is written as three bytes, high byte first, so 0x400007 becomes 40 00 07. It
        // is followed by the flags, the type, and a version byte of 1. The second length is the
        // inflated size, or 0 when uncompressed.
        return cat(new[] { (byte)(refid >> 16), (byte)(refid >> 8), (byte)refid }, u32(flags), new[] { type, (byte)1 }, sizes, stored);
    }

    // Gender, race, face and default outfit; k tells one face from another.
    static byte[] face(byte k)
    {
        // `k` appears inside several form IDs, e.g. 0xA00 + k and 0xC00 + k, so the face written
        // by face(1) differs from the one written by face(2).
        return cat(new byte[] { 1, 0x40, 0, 0x13, 0x40, 0, 0x14, 0, 0x40, 0x0A, k, 0, 255, 0, 255, 0x40, 0x0B, k, 8, 0x40, 0x0C, k, 0x51, 0xCC, 0xBC, 0 },
            u32(1), u32(0x100u + k), u32(0x3F800000),
            u32(1), u32(0xF00u + k), new byte[36],
            u32(2), new byte[] { k, 0, 255, 255, 255, 255 }, BitConverter.GetBytes(0.5f), new byte[] { k, 1 }, u32(0x200), BitConverter.GetBytes(0.25f),
            u32(1), u32(0x300u + k),
            BitConverter.GetBytes(1f), BitConverter.GetBytes(0.5f), BitConverter.GetBytes(0.25f),
            new byte[] { 0x40, 0x0D, k });
    }

    // The subrecords that face(k) becomes in a plugin NPC, around the record's own that sort between MWGT and FTST; FMIN is dropped.
    static byte[] copiedFace(byte k, byte[] kept)
    {
        return cat(sub("PNAM", u32(0xC00u + k)), sub("HCLF", u32(0xA00u + k)), sub("MWGT", cat(BitConverter.GetBytes(1f), BitConverter.GetBytes(0.5f), BitConverter.GetBytes(0.25f))), kept,
            sub("FTST", u32(0xB00u + k)), sub("QNAM", cat(u32(0), u32(0x3F800000), u32(0), u32(0x3F800000))),
            sub("MSDK", u32(0x100u + k)), sub("MSDV", u32(0x3F800000)),
            sub("TETI", new byte[] { 2, 0, k, 0 }), sub("TEND", new byte[] { 50 }), sub("TETI", new byte[] { 1, 0, k, 1 }), sub("TEND", new byte[] { 25, 0, 2, 0, 0, 0, 0 }),
            sub("MRSV", u32(0x300u + k)), sub("FMRI", u32(0xF00u + k)), sub("FMRS", new byte[36]));
    }

    static byte[] plugin(params byte[][] records)
    {
        byte[] npcs = cat(records), hedr = sub("HEDR", new byte[12]);
        // The GMST group's size of 28 counts its 24-byte header plus 4 content bytes, so a reader
        // must skip groups by their size. The NPC_ group's size is likewise 24 plus its records.
        return cat(ascii("TES4"), u32(hedr.Length), new byte[16], hedr,
            ascii("GRUP"), u32(28), ascii("GMST"), u32(0), new byte[8], ascii("GMST"),
            ascii("GRUP"), u32(24 + npcs.Length), ascii("NPC_"), u32(0), new byte[8], npcs);
    }

    static byte[] record(uint id, byte[] data, bool compressed)
    {
        // Compressed data is the inflated length followed by the zlib stream. The header then
        // carries flag 0x00040000 and the stored length.
        if (compressed) data = cat(u32(data.Length), zlib(data));
        return cat(ascii("NPC_"), u32(data.Length), u32(compressed ? 0x00040000u : 0), u32(id), new byte[8], data);
    }

    static byte[] zlib(byte[] data)
    {
        var z = new MemoryStream();
        z.Write(new byte[] { 0x78, 0x9C }, 0, 2);
        // `leaveOpen` keeps `z` usable. Disposing the deflater flushes the last block before the
        // checksum bytes are appended.
        using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(data, 0, data.Length);
        z.Write(new byte[4], 0, 4); // adler32, which save does not read
        return z.ToArray();
    }

    /// <summary>
    /// Numbers come from `BitConverter` in the machine's byte order, which is little-endian on x86
    /// and x64. `u32` takes a long so unsigned literals fit, and casting truncates.
    /// </summary>
    static byte[] sub(string type, byte[] data) { return cat(ascii(type), u16(data.Length), data); }
    static byte[] str(string s) { return cat(u16(s.Length), ascii(s)); }
    static byte[] ascii(string s) { return Encoding.ASCII.GetBytes(s); }
    static byte[] u16(int i) { return BitConverter.GetBytes((ushort)i); }
    static byte[] u32(long i) { return BitConverter.GetBytes((uint)i); }
    static byte[] cat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }
}
