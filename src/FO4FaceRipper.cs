/*
 * Reads either a save file (path ending in .fos) or a plugin, and finds one character's record in
 * it: a save entry whose refid matches the given id, or an NPC_ record whose form id matches. The
 * constructor runs process(), which records stream positions, sizes and flags in fields and sets
 * ready only on success. The public methods then reuse those positions. outputFaceTXT writes the
 * face data as text, resetFace writes a save without it, and copyFace splices another save's face
 * into a new save or into the plugin's NPC_ record. Compressed data is inflated into ms first, and
 * br is pointed at fs or ms before each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Drawing;
 
namespace FO4FaceRipper
{
    /// <summary>
    /// One instance per loaded file. The input FileStream opened by process() stays open, and every
    /// output method repoints the shared reader and writer, so the methods depend on the positions
    /// process() stored.
    /// </summary>
    class save
    {
        /// <summary>
        /// Reader shared by all methods and rebuilt over fs, ms or the source's streams, so
        /// rskip/rmove act on whichever stream it wraps at the moment.
        /// </summary>
        BinaryReader br;
        FileStream fs;
        /// <summary>
        /// Holds the inflated record data when the matched record is compressed; offsets into it
        /// start at 0 for the first data byte.
        /// </summary>
        MemoryStream ms;
        /// <summary>
        /// Writer over the output file; set only by the three writing methods.
        /// </summary>
        BinaryWriter bw;
        /// <summary>
        /// Input path, overwritten with the output path by the writing methods, so a second write
        /// on the same instance appends another suffix.
        /// </summary>
        public string file;
        /// <summary>
        /// In save mode process() adds 0x00400000 before comparing, so an id of 7 is matched
        /// against refid 0x400007.
        /// </summary>
        uint charid;

        /// <summary>
        /// Set by process() only after the record was located and parsed; every public output
        /// method returns false while it is unset.
        /// </summary>
        public bool ready;

        /*
         * Positions
         */

        uint fsize_sz;
        /// <summary>
        /// Stored byte length of the record data as it sits in the file, i.e. the compressed length
        /// when fsizec is nonzero.
        /// </summary>
        uint fsize;
        /// <summary>
        /// Zero means the record is stored raw; otherwise it is the inflated length, used as the
        /// size of ms and of the inflate copy.
        /// </summary>
        uint fsizec;
        /// <summary>
        /// Low six bits are compared with 9 to pick the record; the top two bits choose the width
        /// of the size fields.
        /// </summary>
        uint ftype;
        /// <summary>
        /// Bit flags that decide which optional blocks precede and make up the face data, and in
        /// what combination they are read.
        /// </summary>
        uint cflags;
        /// <summary>
        /// Three big-endian bytes of the current entry, e.g. 40 00 07 gives 0x400007.
        /// </summary>
        uint refid;
        uint sex;
        uint level;
        /// <summary>
        /// Number of entries walked starting at offset5; decremented to zero by the scan.
        /// </summary>
        uint count4;
        
        /// <summary>
        /// The six header offsets are rewritten by resetFace/copyFace, shifted when they point past
        /// offset_size.
        /// </summary>
        uint offset1;
        uint offset2;
        uint offset3;
        uint offset4;
        uint offset5;
        uint offset6;
        /// <summary>
        /// Read from the save header and compared in loadFace when the name flag is set.
        /// </summary>
        string player_name;

        /// <summary>
        /// Absolute file position of the record's size fields; the record data starts fsize_sz
        /// bytes later.
        /// </summary>
        long offset_size;
        /// <summary>
        /// Offset of the face data from the first byte of record data, valid both in fs (after
        /// adding offset_size + fsize_sz) and in ms.
        /// </summary>
        long offset_face_start;
        /// <summary>
        /// Absolute position of the six-offset table, where patched offsets are written back.
        /// </summary>
        long offset_offsets;
        /// <summary>
        /// Absolute position of the record's cflags, overwritten in the output files.
        /// </summary>
        long offset_cflag;
        long offset_data;
        /// <summary>
        /// Absolute position of the type byte, which the save writers replace.
        /// </summary>
        long offset_type;

        /*
         * PLUGIN specific
         */

        string c_t;
        /// <summary>
        /// c_t, c_sz and c_d together hold the field last read by readField, which the copy helpers
        /// either write through or discard.
        /// </summary>
        uint c_sz;
        byte[] c_d;

        /// <summary>
        /// Position of the NPC_ group's size field, patched after the record grows or shrinks.
        /// </summary>
        long esp_grup_sz_p;
        /// <summary>
        /// Position of the record's size field; the flags word follows it directly, which
        /// copyFacePLUGIN relies on.
        /// </summary>
        long esp_npc_sz_p;
        /// <summary>
        /// First byte of the record data, right after the 24-byte record header.
        /// </summary>
        long esp_npc_p;
        /// <summary>
        /// Group size minus its 24-byte header, i.e. the number of bytes to skip to reach the next
        /// group.
        /// </summary>
        uint esp_grup_sz;
        uint esp_npc_sz;
        /// <summary>
        /// Bit 0x00040000 marks the record data as compressed.
        /// </summary>
        uint esp_npc_flags;
        /// <summary>
        /// Inflated record length, read from the first four bytes of compressed record data.
        /// </summary>
        uint esp_npc_sz_c;

        /// <summary>
        /// Defines the field order of an NPC_ record. copyTilNext compares IndexOf positions, so a
        /// tag not in the list yields -1 and always sorts first, and KILL, being last, makes
        /// copyTilNext copy everything that remains.
        /// </summary>
        string order = "EDID VMAD OBND PTRN STCP ACBS SNAM INAM VTCK TPLT LTPT LTPC TPTA RNAM SPCT SPLO WNAM ANAM ATKR SPOR OCOR GWOR ECOR RCLR PRKZ PRKR PRPS FTYP NTRM COCT CNTO AIDT PKID KSIZ KWDA APPR CNAM FULL SHRT DATA DNAM PNAM HCLF ZNAM GNAM NAM5 NAM6 NAM7 NAM4 MWGT NAM8 PFRN CS2H CS2E CS2F CSCR DOFT SOFT DPLT CRIF FTST QNAM MSDK MSDV TETI TEND MRSV FMRI FMRS FMIN KILL";

        /// <summary>
        /// Parsing happens in the constructor, so callers must check ready before any output call.
        /// </summary>
        public save(string f, uint id)
        {
            file = f;
            charid = id;
            process();
        }

        /// <summary>
        /// rskip/rmove seek the reader relatively or absolutely; wskip/wmove do the same for the
        /// writer.
        /// </summary>
        private void rskip(long c)
        {
            br.BaseStream.Seek(c, SeekOrigin.Current);
        }

        private void rmove(long o)
        {
            br.BaseStream.Seek(o, SeekOrigin.Begin);
        }

        private void wskip(long c)
        {
            bw.BaseStream.Seek(c, SeekOrigin.Current);
        }

        private void wmove(long o)
        {
            bw.BaseStream.Seek(o, SeekOrigin.Begin);
        }

        private long rpos()
        {
            return br.BaseStream.Position;
        }

        private long wpos()
        {
            return bw.BaseStream.Position;
        }

        /// <summary>
        /// Decodes l raw bytes with Encoding.Default; tags and names are compared as the resulting
        /// strings.
        /// </summary>
        private string readString(uint l)
        {
            return Encoding.Default.GetString(br.ReadBytes((int)l));
        }

        private byte[] getBytes(string s)
        {
            return Encoding.Default.GetBytes(s);
        }

        private byte[] concat(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            a.CopyTo(c, 0);
            b.CopyTo(c, a.Length);
            return c;
        }

        /// <summary>
        /// Length of the record data in decoded form: the inflated size when compressed, else the
        /// stored size.
        /// </summary>
        private uint getSize()
        {
            if (fsizec == 0) return fsize;
            return fsizec;
        }

        /// <summary>
        /// Formats a three-byte save reference. With bit 0x40 of the first byte set, the bit is
        /// cleared and wrapped, e.g. 41 23 45 gives "[00012345]"; otherwise the raw bytes get a
        /// "(!) " prefix.
        /// </summary>
        private string refform(byte[] x)
        {
            uint t = x[0];
            if ((t & 64) == 64)
            {
                t = t & ~64u;
                return "[00" + hex((byte)t) + hex(x[1]) + hex(x[2]) + "]";
            }
            else
            {
                return "(!) " + hex((byte)t) + hex(x[1]) + hex(x[2]);
            }
        }

        /// <summary>
        /// Same formatting, but consumes three bytes from the current reader.
        /// </summary>
        private string refform()
        {
            uint t = br.ReadByte();
            if ((t & 64) == 64)
            {
                t = t & ~64u;
                return "[00" + hex((byte)t) + hex(br.ReadBytes(2)) + "]";
            }
            else
            {
                return "(!) " + hex((byte)t) + hex(br.ReadBytes(2));
            }
        }

        /// <summary>
        /// Hex of the value with leading zero bytes dropped: 0x00400007 has bytes 07 00 40 00, r[3]
        /// is 0, so it prints "400007". Used for output file suffixes.
        /// </summary>
        private string refform(uint i)
        {
            byte[] r = BitConverter.GetBytes(i);
            byte[] x;
            if (r[3] != 0) x = new byte[] { r[3], r[2], r[1], r[0] };
            else if (r[2] != 0) x = new byte[] { r[2], r[1], r[0] };
            else if (r[1] != 0) x = new byte[] { r[1], r[0] };
            else x = new byte[] { r[0] };
            return hex(x);
        }

        /*
         * OUTPUT
         */

        public bool outputFaceTXT()
        {
            // Plugins have no save record to read, so they are dumped field by field instead.
            if (!ready) return false;
            if (!file.EndsWith(".fos")) return dumpPlugin();
            string fn = refform(refid);
            StreamWriter o = new StreamWriter(file + "." + fn + ".txt");
            o.WriteLine(fn);
            o.WriteLine();
            // Seeks to the face data, either absolutely in the file or at its offset inside the
            // inflated buffer.
            if (fsizec == 0) { br = new BinaryReader(fs); rmove(offset_face_start + offset_size + fsize_sz); }
            else { br = new BinaryReader(ms); rmove(offset_face_start); } // decompressed save data
            // Blocks are read strictly in sequence, so each cflags test must stay in this order or
            // every later read shifts.
            if ((cflags &   0x01000000) == 0x01000000) { o.WriteLine("[Gender]"); o.WriteLine((br.ReadByte() == 1 ? "Female" : "Male")); o.WriteLine(); }
            // Two three-byte references, six bytes in total, the same amount copyFacePLUGIN skips.
            if ((cflags &   0x02000000) == 0x02000000) { o.WriteLine("[RNAM: Race]"); o.WriteLine("FORM: " + refform()); o.WriteLine("[ATKR: Attack Race]"); o.WriteLine("FORM: " + refform()); o.WriteLine(); }
            // Both bits 0x4000 and 0x0800 must be set for this block to be present.
            if ((cflags &   0x00004800) == 0x00004800)
            {
                br.ReadByte();
                o.WriteLine("[HCLF: Hair Color]"); o.WriteLine("FORM: " + refform()); o.WriteLine();
                // Each byte is scaled to 0..1, e.g. 255 gives 1 and 51 gives 0.2.
                o.WriteLine("[QNAM: Skin Tone]"); o.WriteLine("R: " + (br.ReadByte() / 255f) + " G: " + (br.ReadByte() / 255f) + " B: " + (br.ReadByte() / 255f) + " A: " + (br.ReadByte() / 255f)); o.WriteLine();
                o.WriteLine("[FTST: Texture]"); o.WriteLine("FORM: " + refform()); o.WriteLine();
                // The count byte is divided by four with integer division, e.g. 12 gives three
                // references of three bytes each.
                o.WriteLine("[PNAM: Head Parts]"); uint l = (uint)(br.ReadByte() / 4); 
                while (l-- > 0) o.WriteLine("FORM: " + refform()); o.WriteLine();
                br.ReadByte();
                // Count of pairs, each a 4-byte key followed by a 4-byte value, written as two
                // concatenated hex lines.
                l = br.ReadUInt32();
                string keys = "";
                string values = "";
                while (l-- > 0)
                {
                    keys += hex(br.ReadBytes(4));
                    values += hex(br.ReadBytes(4));
                }
                o.WriteLine("[MSDK: Keys]"); o.WriteLine(keys); o.WriteLine("[MSDV: Values]"); o.WriteLine(values); o.WriteLine();
                // Each entry is 4 + 36 = 40 bytes, the stride copyFacePLUGIN uses to skip this
                // block.
                o.WriteLine("[FMRI|FMRS]"); l = br.ReadUInt32(); while (l-- > 0) o.WriteLine("FMRI: " + hex(br.ReadBytes(4)) + "\tFMRS: " + hex(br.ReadBytes(36))); o.WriteLine();
                o.WriteLine("[TETI|TEND Incomplete]"); l = br.ReadUInt32();
                while (l-- > 0)
                {
                    keys = hex(br.ReadBytes(2));
                    values = hex(br.ReadBytes(4));
                    // Each entry is a 2-byte key, 4-byte value and float; the float times 100 is
                    // rounded to a byte, so 0.5 gives "32".
                    string v = hex((byte)Math.Round(br.ReadSingle() * 100d));
                    // Entries whose scaled value rounds to zero are dropped from the output.
                    if (v != "00")
                    {
                        // An all-FF value yields key prefix 0200 and a one-byte TEND; any other
                        // value yields prefix 0100 and TEND = byte + value + two zero bytes.
                        if (values == "FFFFFFFF")
                        {
                            keys = "0200" + keys;
                            values = v;
                        }
                        else
                        {
                            keys = "0100" + keys;
                            values = v + values + "0000";
                        }
                        o.WriteLine("TETI: " + keys + "\tTEND: " + values);
                    }
                }
                o.WriteLine();
                o.WriteLine("[MRSV]");
                string s = "";
                // Count of 4-byte entries, printed as one hex run.
                l = br.ReadUInt32();
                while (l-- > 0) s += hex(br.ReadBytes(4));
                o.WriteLine(s);
                o.WriteLine();
                // Three raw floats follow the MRSV block.
                o.WriteLine("[MWGT: Body Shape]");
                o.WriteLine("FLOAT: " + BitConverter.ToSingle(br.ReadBytes(4), 0));
                o.WriteLine("FLOAT: " + BitConverter.ToSingle(br.ReadBytes(4), 0));
                o.WriteLine("FLOAT: " + BitConverter.ToSingle(br.ReadBytes(4), 0));
                o.WriteLine();
            }
            // Read last because it follows the whole face block in the record.
            if ((cflags & 0x00001000) == 0x00001000) { o.WriteLine("[DOFT: DEFAULT OUTFIT]"); o.WriteLine("FORM: " + refform()); o.WriteLine(); }
            o.Close();
            MessageBox.Show("DONE");
            return true;
        }

        /// <summary>
        /// Two uppercase hex digits per byte with the dashes of BitConverter.ToString removed, e.g.
        /// {0xAB, 0x01} gives "AB01".
        /// </summary>
        private string hex(byte b)
        {
            return BitConverter.ToString(new byte[] { b }).Replace("-", "");
        }

        private string hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "");
        }

        /// <summary>
        /// A 16-bit length cannot hold 32766 bytes or more here, so such data is preceded by an
        /// XXXX field carrying the 32-bit length and the real tag is written with length 0.
        /// readField undoes exactly this layout.
        /// </summary>
        private void writeField(string t, byte[] b)
        {
            if (b.Length >= 32766)
            {
                bw.Write(getBytes("XXXX"));
                bw.Write((ushort)4);
                bw.Write((uint)b.Length);
                bw.Write(getBytes(t));
                bw.Write((ushort)0);
            }
            else
            {
                bw.Write(getBytes(t));
                bw.Write((ushort)b.Length);
            }
            bw.Write(b);
        }

        /// <summary>
        /// Reads one field into c_t/c_sz/c_d. For an XXXX field the real size comes from its 4-byte
        /// payload, the next tag is read, and that tag's own 16-bit length is skipped.
        /// </summary>
        private void readField()
        {
            c_t = readString(4);
            if (c_t == "XXXX")
            {
                rskip(2);
                c_sz = br.ReadUInt32();
                c_t = readString(4);
                rskip(2);
            }
            else c_sz = br.ReadUInt16();
            c_d = br.ReadBytes((int)c_sz);
        }

        /// <summary>
        /// Writes the current field and reads the next while its tag sorts before t, leaving the
        /// first field at or after t unwritten in c_t for the caller to replace or keep. An empty
        /// c_t primes the first read. Reaching limit sets c_t to KILL, so later copyTilNext calls
        /// write nothing and skipWhile stops.
        /// </summary>
        private void copyTilNext(string t, uint limit)
        {
            if (c_t == "") readField();
            while(order.IndexOf(c_t) < order.IndexOf(t))
            {
                writeField(c_t, c_d);
                if (rpos() == limit) { c_t = "KILL"; return; }
                readField();
            }
        }

        /// <summary>
        /// Discards the current field and following ones while their tag is a substring of t, so
        /// "MSDK MSDV" drops both kinds. The field that stops the loop stays loaded for the next
        /// copyTilNext.
        /// </summary>
        private void skipWhile(string t, uint limit)
        {
            while (t.Contains(c_t))
            {
                if (rpos() == limit)
                {
                    c_t = "KILL";
                    return;
                }
                readField();
            }
        }

        /// <summary>
        /// Turns a three-byte big-endian save reference into a 4-byte little-endian form id with
        /// bit 0x40 cleared and a zero high byte: 41 23 45 gives 45 23 01 00.
        /// </summary>
        private byte[] idbytes(byte[] b)
        {
            return new byte[] { b[2], b[1], (byte)(b[0] & ~(0x40)), 0 };
        }

        private bool copyFacePLUGIN(save src)
        {
            // The output is a new plugin named after the form id; the input plugin stays open
            // through fs.
            file = file + "." + refform(charid) + ".esp";
            FileStream s = new FileStream(file, FileMode.Create, FileAccess.Write);
            br = new BinaryReader(fs);
            bw = new BinaryWriter(s);
            rmove(0);
            wmove(0);
            c_t = "";
            // Everything before the NPC_ record data is copied unchanged.
            streamCopy(fs, s, (uint)esp_npc_p);
            uint maxr;
            // Sets maxr, the reader position where the record data ends. For compressed records it
            // is measured inside the inflated buffer; for uncompressed ones it is the absolute
            // file position esp_npc_p + esp_npc_sz.
            if ((esp_npc_flags & 0x00040000) == 0x00040000) // if source is compressed
            {
                br = new BinaryReader(ms);
                rmove(0);
                maxr = esp_npc_sz_c;
            }
            else // source not compressed
            {
                maxr = (uint)(esp_npc_sz + esp_npc_p);
            }
            // The source save's reader is set to its face data and is then read sequentially while
            // this record's fields are rewritten in plugin order.
            if (src.fsizec == 0) { src.br = new BinaryReader(src.fs); src.rmove(src.offset_face_start + src.offset_size + src.fsize_sz); }
            else { src.br = new BinaryReader(src.ms); src.rmove(src.offset_face_start); } // decompressed save data
            copyTilNext("ACBS", maxr);
            // The first 4 bytes of ACBS are treated as flags: bit 0x4 is always set, and bit 0x1
            // follows the source's sex or gender byte.
            uint x = BitConverter.ToUInt32(c_d, 0);
            x = x | 0x00004;
            if (src.refid == 0x400007)
            {
                if (src.sex == 1) x = x | 0x00000001;
                else                x = x & ~0x00000001u;
            }
            // The gender byte must be consumed here whenever present, or every later source read
            // would be off by one.
            if ((src.cflags & 0x01000000) == 0x01000000)
            {
                if (src.br.ReadByte() == 1) x = x | 0x00000001;
                else                        x = x & ~0x00000001u;
            }
            BitConverter.GetBytes(x).CopyTo(c_d, 0);
            writeField("ACBS", c_d);
            // The original ACBS was already written in modified form, so it is discarded.
            skipWhile("ACBS", maxr);
            // Race data is not carried into the plugin; its six bytes are skipped.
            if ((src.cflags & 0x02000000) == 0x02000000) src.rskip(6);
            if ((src.cflags &  0x00004800) == 0x00004800)
            {
                // Hair, skin tone and face texture appear together in the save but belong to
                // different plugin fields, so they are held until their turn comes.
                src.rskip(1);
                byte[] hairform = idbytes(src.br.ReadBytes(3));
                // Four little-endian floats, 16 bytes, built from the four skin bytes.
                byte[] skintone = new byte[16];
                BitConverter.GetBytes(src.br.ReadByte() / 255f).CopyTo(skintone, 0);
                BitConverter.GetBytes(src.br.ReadByte() / 255f).CopyTo(skintone, 4);
                BitConverter.GetBytes(src.br.ReadByte() / 255f).CopyTo(skintone, 8);
                BitConverter.GetBytes(src.br.ReadByte() / 255f).CopyTo(skintone, 12);
                byte[] faceform = idbytes(src.br.ReadBytes(3));
                // Each head-part reference becomes its own PNAM field, except for two fixed
                // references that are left out.
                copyTilNext("PNAM", maxr);
                uint l = (uint)(src.br.ReadByte() / 4);
                byte[] k;
                string a;
                while (l-- > 0)
                {
                    k = src.br.ReadBytes(3);
                    a = hex(k);
                    if (a != "51CCBC" && a != "4B1759") writeField("PNAM", idbytes(k));
                }
                // Old PNAM fields are dropped after the new ones are written in their place.
                skipWhile("PNAM", maxr);
                copyTilNext("HCLF", maxr);
                writeField("HCLF", hairform);
                skipWhile("HCLF", maxr);
                // MWGT comes early in plugin order but late in the save, so a 12-byte zero
                // placeholder is written and its position kept in pos0 for patching.
                copyTilNext("MWGT", maxr);
                long pos0 = wpos();
                writeField("MWGT", new byte[12]);
                skipWhile("MWGT", maxr);
                copyTilNext("FTST", maxr);
                writeField("FTST", faceform);
                skipWhile("FTST", maxr);
                copyTilNext("QNAM", maxr);
                writeField("QNAM", skintone);
                skipWhile("QNAM", maxr);
                // One byte precedes the morph key count, matching the byte skipped in
                // outputFaceTXT.
                src.rskip(1);
                copyTilNext("MSDK", maxr);
                l = src.br.ReadUInt32();
                byte[] keys = new byte[0];
                byte[] values = new byte[0];
                while (l-- > 0)
                {
                    keys = concat(keys, src.br.ReadBytes(4));
                    values = concat(values, src.br.ReadBytes(4));
                }
                writeField("MSDK", keys);
                writeField("MSDV", values);
                skipWhile("MSDK MSDV", maxr);
                // The FMRI block lies before TETI in the save but after it in plugin order, so its
                // count and start are saved in m and pos1 and its 40-byte entries skipped.
                uint m = src.br.ReadUInt32();
                long pos1 = src.rpos();
                src.rskip(40 * m);
                copyTilNext("TETI", maxr);
                l = src.br.ReadUInt32();
                while (l-- > 0)
                {
                    keys = src.br.ReadBytes(2);
                    values = src.br.ReadBytes(4);
                    // Same scaling as the text dump; entries that round to zero are not written.
                    byte v = (byte)Math.Round(src.br.ReadSingle() * 100d);
                    if (v > 0)
                    {
                        // All-FF values produce TETI 02 00 + key and a one-byte TEND; other values
                        // produce TETI 01 00 + key and TEND of value byte, 4 value bytes and two
                        // zeros.
                        if (values[0] == 0xFF && values[1] == 0xFF && values[2] == 0xFF && values[3] == 0xFF)
                        {
                            writeField("TETI", concat(new byte[] { 2, 0 }, keys));
                            writeField("TEND", new byte[] { v });
                        }
                        else
                        {
                            writeField("TETI", concat(new byte[] { 1, 0 }, keys));
                            writeField("TEND", concat(concat(new byte[] { v }, values), new byte[2]));
                        }
                    }
                }
                skipWhile("TETI TEND", maxr);
                copyTilNext("MRSV", maxr);
                // The 32-bit count is multiplied by 4 to read the whole MRSV payload in one field.
                writeField("MRSV", src.br.ReadBytes((int)src.br.ReadUInt32() * 4));
                skipWhile("MRSV", maxr);
                // The three body shape floats follow MRSV in the save.
                byte[] MWGT = src.br.ReadBytes(12);
                copyTilNext("FMRI", maxr);
                // Returns to the FMRI block remembered in pos1 and writes its m entries as field
                // pairs.
                src.rmove(pos1);
                l = m;
                while (l-- > 0)
                {
                    writeField("FMRI", src.br.ReadBytes(4));
                    writeField("FMRS", src.br.ReadBytes(36));
                }
                skipWhile("FMRI FMRS", maxr);
                // FMIN fields are copied up to but then dropped, not replaced.
                copyTilNext("FMIN", maxr);
                skipWhile("FMIN", maxr);
                // Copies all remaining fields up to the end of the record data.
                copyTilNext("KILL", maxr);
                // The placeholder has the same 18-byte field size, so overwriting at pos0 leaves
                // the rest of the output in place.
                long posb = wpos();
                wmove(pos0);
                writeField("MWGT", MWGT);
                wmove(posb);
            }
            else copyTilNext("KILL", maxr);
            // Copies whatever the current reader has left: the rest of the file for an
            // uncompressed record, or the remainder of the inflated buffer for a compressed one.
            streamCopy(br.BaseStream, bw.BaseStream, (uint)(br.BaseStream.Length - rpos()));
            // For a compressed record the file tail after the stored record still has to be copied
            // from the original file.
            if ((esp_npc_flags & 0x00040000) == 0x00040000) // compressed
            {
                br = new BinaryReader(fs);
                rmove(esp_npc_p + esp_npc_sz);
                streamCopy(br.BaseStream, bw.BaseStream, (uint)(br.BaseStream.Length - rpos()));
            }
            // Both streams now sit at their ends, so the difference is the change in length, e.g.
            // 1040 written versus 1000 read gives 40.
            uint diff = (uint)(wpos() - rpos());
            // Adds the 24-byte group header back, since esp_grup_sz was stored without it.
            wmove(esp_grup_sz_p); bw.Write(esp_grup_sz + diff + 24);
            wmove(esp_npc_sz_p); bw.Write(esp_npc_sz + diff);
            // The flags word follows the size field, and the compression bit is cleared because
            // the record was written raw.
            bw.Write(esp_npc_flags & ~(0x00040000u));
            bw.Close();
            MessageBox.Show("DONE");
            return true;
        }

        public bool resetFace()
        {
            // Only saves can be reset; plugins return false.
            if (!ready) return false;

            if (!file.EndsWith(".fos")) return false;

            file = file + "." + refform(refid) + ".fos";

            FileStream s = new FileStream(file, FileMode.Create, FileAccess.Write);

            fs.Seek(0, SeekOrigin.Begin);
            br = new BinaryReader(fs);
            bw = new BinaryWriter(s);

            streamCopy(br.BaseStream, s,              (uint)offset_type);         // offset 0 -> offset_type
            // 0x89 has top bits 10, the width that process() reads as two 4-byte sizes, matching
            // the two uints written below.
            s.WriteByte(0x89);                                                    // type
            rskip(1);                                                             // skip old type
            streamCopy(br.BaseStream, s,     (uint)(offset_size - s.Position));  // copy offset_type+1 -> offset_size

            // The new data length is just the part before the face: getSize() minus the face
            // length equals offset_face_start.
            uint size_old_face = (uint)(getSize() - offset_face_start);
            uint size_new_empty = 0x0;
            uint new_fsize = getSize() - size_old_face + size_new_empty;
            // A zero second size marks the record as stored raw, so loadFace-style readers will
            // not inflate it.
            uint fsizec_new = 0; // compression disabled
            bw.Write(new_fsize);
            bw.Write(fsizec_new);
            // Moves the input past its old size fields, whatever their width.
            rskip(fsize_sz);

            // The bytes before the face come from the inflated buffer when the record was
            // compressed.
            if (fsizec != 0) {br = new BinaryReader(ms); rmove(0); }
            streamCopy(br.BaseStream, s, (uint)offset_face_start);
            if (fsizec != 0) { br = new BinaryReader(fs); }
            // Jumps the file reader past the whole old record data to copy the tail.
            rmove(offset_size + fsize_sz + fsize);
            streamCopy(br.BaseStream, s, (uint)(fs.Length - fs.Position));

            wmove(offset_offsets);
            // Shift = change in data length plus change in size-field width (always 8 now). E.g.
            // fsize 300, fsize_sz 4, new_fsize 120 gives -180 + 4 = -176.
            int offset_add = (int)(new_fsize - fsize) + 8 - (int)fsize_sz;
            // Only offsets pointing past this record's size fields move; earlier ones are written
            // unchanged.
            if (offset1 > offset_size) bw.Write((uint)(offset1 + offset_add)); else bw.Write(offset1);
            if (offset2 > offset_size) bw.Write((uint)(offset2 + offset_add)); else bw.Write(offset2);
            if (offset3 > offset_size) bw.Write((uint)(offset3 + offset_add)); else bw.Write(offset3);
            if (offset4 > offset_size) bw.Write((uint)(offset4 + offset_add)); else bw.Write(offset4);
            if (offset5 > offset_size) bw.Write((uint)(offset5 + offset_add)); else bw.Write(offset5);
            if (offset6 > offset_size) bw.Write((uint)(offset6 + offset_add)); else bw.Write(offset6);

            // fix cflag
            wmove(offset_cflag);
            // The five bits that announce race, gender, hair/face, and outfit blocks are cleared
            // because those blocks are no longer in the record.
            uint x = cflags;
            x = x & ~(0x02000000u);
            x = x & ~(0x01000000u);
            x = x & ~(0x00001000u);
            x = x & ~(0x00004000u);
            x = x & ~(0x00000800u);
            bw.Write(x);

            bw.Close();
            MessageBox.Show("DONE");

            return true;
        }

        public bool copyFace(save src)
        {
            // Both saves must have located their face data, since the source's offsets are read
            // below.
            if (!ready) return false;
            if (!src.ready) return false;

            // Plugin targets take their face from a save source and are rebuilt field by field.
            if (!file.EndsWith(".fos")) return copyFacePLUGIN(src); // src has to be .fos

            file = file + "." + refform(refid) + ".fos";

            FileStream s = new FileStream(file, FileMode.Create, FileAccess.Write);

            fs.Seek(0, SeekOrigin.Begin);
            br = new BinaryReader(fs);
            bw = new BinaryWriter(s);
            
            streamCopy(br.BaseStream, s,              (uint)offset_type);       // offset 0 -> offset_type
            s.WriteByte(0x89);                                                    // type
            rskip(1);                                                             // skip old type
            streamCopy(br.BaseStream, s,     (uint)(offset_size - s.Position));   // copy offset_type+1 -> offset_size

            uint size_old_face = (uint)(getSize() - offset_face_start);
            // The source contributes exactly its face bytes, from offset_face_start to the end of
            // its decoded data.
            uint size_new_face = (uint)(src.getSize() - src.offset_face_start);
            uint size_new_empty = 0x0;
            uint new_fsize = getSize() - size_old_face + size_new_face + size_new_empty;
            uint fsizec_new = 0; // compression disabled
            bw.Write(new_fsize);
            bw.Write(fsizec_new);
            rskip(fsize_sz);

            // This save's head comes from the inflated buffer when compressed, or directly from
            // the file otherwise.
            if (fsizec != 0) { br = new BinaryReader(ms); rmove(0); }
            streamCopy(br.BaseStream, s, (uint)offset_face_start);                                                               // copy this_save_head -> this_save_face
            // Positions the source reader on its face data, in ms when compressed or at the
            // absolute file position otherwise.
            if (src.fsizec != 0) { src.br = new BinaryReader(src.ms); src.rmove(src.offset_face_start); }                        //                     -> that_save_face
            else { src.br = new BinaryReader(src.fs); src.rmove(src.offset_size + src.fsize_sz + src.offset_face_start); } //                     -> that_save_face
            streamCopy(src.br.BaseStream, s, size_new_face);
            // The tail is always read from this save's original file after the stored record.
            if (fsizec != 0) { br = new BinaryReader(fs); }                                                                      //                     -> this_save_tail
            rmove(offset_size + fsize_sz + fsize);
            streamCopy(br.BaseStream, s, (uint)(fs.Length - fs.Position));

            wmove(offset_offsets);
            // Same shift rule as in resetFace, with the new length now including the source face.
            int offset_add = (int)(new_fsize - fsize) + 8 - (int)fsize_sz;
            if (offset1 > offset_size) bw.Write((uint)(offset1 + offset_add)); else bw.Write(offset1);
            if (offset2 > offset_size) bw.Write((uint)(offset2 + offset_add)); else bw.Write(offset2);
            if (offset3 > offset_size) bw.Write((uint)(offset3 + offset_add)); else bw.Write(offset3);
            if (offset4 > offset_size) bw.Write((uint)(offset4 + offset_add)); else bw.Write(offset4);
            if (offset5 > offset_size) bw.Write((uint)(offset5 + offset_add)); else bw.Write(offset5);
            if (offset6 > offset_size) bw.Write((uint)(offset6 + offset_add)); else bw.Write(offset6);

            // update cflag
            wmove(offset_cflag);
            // Each block flag is copied from the source so the header matches the spliced data;
            // this also changes cflags on this instance.
            if ((src.cflags & 0x02000000) == 0x02000000) cflags = cflags |  0x02000000;
            else                                         cflags = cflags & ~0x02000000u;
            if ((src.cflags & 0x01000000) == 0x01000000) cflags = cflags |  0x01000000;
            else                                         cflags = cflags & ~0x01000000u;
            if ((src.cflags & 0x00001000) == 0x00001000) cflags = cflags |  0x00001000;
            else                                         cflags = cflags & ~0x00001000u;
            if ((src.cflags & 0x00004000) == 0x00004000) cflags = cflags |  0x00004000;
            else                                         cflags = cflags & ~0x00004000u;
            if ((src.cflags & 0x00000800) == 0x00000800) cflags = cflags |  0x00000800;
            else                                         cflags = cflags & ~0x00000800u;
            bw.Write(cflags);

            bw.Close();
            MessageBox.Show("DONE");

            return true;
        }

        private bool loadFace()
        {
            // Walks past the optional blocks before the face in a fixed order, each gated by a
            // cflags bit, and records where the face begins.
            if ((cflags & 0x00000002) == 0x00000002)
            {
                rskip(6);
                // The block is 20 bytes: 6 skipped, a 4-byte value compared with the header level,
                // 10 skipped.
                if(br.ReadUInt32() != level && refid == 0x400007) return false; // if player and level mismatch; abort
                rskip(10);
            }
            if ((cflags & 0x00000040) == 0x00000040) rskip(br.ReadByte());
            // The name is read only when the flag is set, because && stops at the first false
            // test; a mismatch aborts only for refid 0x400007.
            if ((cflags & 0x00000020) == 0x00000020 && readString(br.ReadUInt16()) != player_name && refid == 0x400007) return false; // if player and name mismatch; abort
            if ((cflags & 0x00000400) == 0x00000400) rskip(3);
            // Both bits 0x200 and 0x8 must be set for the 32-byte skip.
            if ((cflags & 0x00000208) == 0x00000208) rskip(32);
            // Stored relative to the record data in both cases, since the inflated buffer starts
            // at that data.
            if (fsizec == 0) offset_face_start = rpos() - offset_size - fsize_sz;
            else offset_face_start = rpos();
            return true;
        }

        private void streamCopy(Stream a, Stream b, uint l)
        {
            // l is unsigned, so this only stops a zero-length copy.
            if (l <= 0) return;
            byte[] z = new byte[l];
            int n = 0, r;
            while (n < l && (r = a.Read(z, n, (int)l - n)) > 0) n += r;
            b.Write(z, 0, (int)l);
        }

        private void decompress()
        {
            // Expects the reader on the first data byte. The two skipped bytes are not part of the
            // DeflateStream input, which reads the remaining fsize - 2 bytes.
            ms = new MemoryStream((int)fsizec);
            MemoryStream cs = new MemoryStream((int)fsize - 2);
            rskip(2);
            streamCopy(fs, cs, fsize - 2);
            cs.Seek(0, SeekOrigin.Begin);
            DeflateStream d = new DeflateStream(cs, CompressionMode.Decompress);
            streamCopy(d, ms, fsizec);
            // Later parsing in loadFace reads the inflated data starting from 0.
            br = new BinaryReader(ms); rmove(0);
        }

        private void decompressPLUGIN()
        {
            // Compressed record data starts with its inflated size, then two skipped bytes, so the
            // deflate input is esp_npc_sz - 6 bytes.
            esp_npc_sz_c = br.ReadUInt32();
            ms = new MemoryStream((int)esp_npc_sz_c);
            MemoryStream cs = new MemoryStream((int)esp_npc_sz - 6);
            rskip(2);
            streamCopy(fs, cs, esp_npc_sz - 6);
            cs.Seek(0, SeekOrigin.Begin);
            DeflateStream d = new DeflateStream(cs, CompressionMode.Decompress);
            streamCopy(d, ms, esp_npc_sz_c);
            // Leaves the reader on the inflated record, where esp_npc_p no longer applies and
            // offsets start at 0.
            br = new BinaryReader(ms); rmove(0);
        }

        private bool dumpPlugin()
        {
            long p, m;
            // p and m give the start and length of the record data in whichever stream holds it
            // decoded.
            if ((esp_npc_flags & 0x00040000) == 0x00040000) { br = new BinaryReader(ms); p = 0; m = esp_npc_sz_c; } // decompressed
            else { br = new BinaryReader(fs); p = esp_npc_p; m = esp_npc_sz; }
            rmove(p);
            StreamWriter o = new StreamWriter(file + ".NPC.txt");
            string n;
            uint s = 0;
            // Loops until m bytes past p have been consumed.
            while(m - (rpos() - p) > 0) // while theres data to read
            {
                n = readString(4);
                // An XXXX line prints its 32-bit size, which s carries into the next field so that
                // field's own 16-bit length is skipped.
                if(n == "XXXX")
                {
                    rskip(2);
                    s = br.ReadUInt32();
                    o.WriteLine(n + " | " + 4 + " | " + s);
                }
                else
                {
                    if (s > 0)
                    {
                        rskip(2);
                    }
                    else {
                        s = br.ReadUInt16();
                    }
                    // Each line is tag, size and hex data, e.g. a 3-byte field 01 02 03 prints
                    // "TAG | 3 | 010203".
                    o.WriteLine(n + " | " + s + " | " + hex(br.ReadBytes((int)s)));
                    // Resetting s makes the next field read its own 16-bit length again.
                    s = 0;
                }
            }
            o.Close();
            MessageBox.Show("DONE");
            return true;
        }

        private bool processPLUGIN()
        {
            // A leading TES4 record is skipped: 16 header bytes remain after its tag and size,
            // plus the size itself.
            if (readString(4) == "TES4")
            {
                rskip(16 + br.ReadUInt32());
            }

            esp_grup_sz = 0;
            string g;
            uint gsz;

            do
            {
                // Each pass skips the previous group's contents; esp_grup_sz starts at 0 so
                // nothing is skipped the first time.
                rskip(esp_grup_sz);
                if (readString(4) != "GRUP") return false;
                esp_grup_sz_p = rpos();
                // The group size includes its 24-byte header, already partly read, hence the
                // subtraction.
                esp_grup_sz = br.ReadUInt32() - 24;
                g = readString(4); // NPC group
                gsz = br.ReadUInt32();
                // Stops at the group labelled NPC_ whose following uint is zero; hitting anything
                // but a GRUP tag fails.
                rskip(8);
            } while (g != "NPC_" || gsz != 0);

            esp_npc_sz = 0;
            uint cid;
            do
            {
                // Each pass skips the previous record's data, so records must follow each other
                // directly inside the group.
                rskip(esp_npc_sz);
                if (readString(4) != "NPC_") return false;
                esp_npc_sz_p = rpos();
                esp_npc_sz = br.ReadUInt32(); // sz
                esp_npc_flags = br.ReadUInt32(); // 18 20 .. (flags) 
                cid = br.ReadUInt32(); // formid of npc
                rskip(8);
                // Record header is 24 bytes in total: tag, size, flags, form id and 8 more bytes.
                esp_npc_p = rpos();
            } while (cid != charid);
            // A compressed match is inflated at once, leaving br on ms; the dump and copy code
            // rely on that buffer.
            if ((esp_npc_flags & 0x00040000) == 0x00040000) decompressPLUGIN();
            return true;
        }

        public void process()
        {
            ready = false;

            // An id of zero is rejected before the file is touched.
            if (charid == 0)
            {
                MessageBox.Show("Bad ID.");
                return;
            }

            if (!File.Exists(file)) return;

            // The stream is never closed here because the output methods read from it later.
            fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            br = new BinaryReader(fs);

            if (!file.EndsWith(".fos"))
            {
                if (processPLUGIN())
                {
                    MessageBox.Show("Successfully loaded plugin.");
                    ready = true;
                }
                else MessageBox.Show("Failed to load plugin.");
            }
            else
            {
                charid = charid + 0x00400000;
                // The file must start with this 12-byte signature or the scan is skipped.
                if (readString(12) == "FO4_SAVEGAME")
                {
                    rskip(12);
                    // Header fields are read in file order; the name and level are kept for the
                    // checks in loadFace.
                    player_name = readString(br.ReadUInt16());
                    level = br.ReadUInt32();
                    rskip(br.ReadUInt16());
                    rskip(br.ReadUInt16());
                    rskip(br.ReadUInt16());
                    // Three length-prefixed blocks are skipped before this 2-byte value.
                    sex = br.ReadUInt16();
                    rskip(16);
                    // Skips the product of two uints times 4; both ReadUInt32 calls run before the
                    // multiply.
                    rskip(br.ReadUInt32() * br.ReadUInt32() * 4);
                    rskip(1);
                    rskip(br.ReadUInt16());
                    rskip(br.ReadUInt32());
                    // The six offsets stored here are the ones patched when a new save is written.
                    offset_offsets = rpos();
                    offset1 = br.ReadUInt32();
                    offset2 = br.ReadUInt32();
                    offset3 = br.ReadUInt32();
                    offset4 = br.ReadUInt32();
                    offset5 = br.ReadUInt32();
                    offset6 = br.ReadUInt32();
                    rskip(12);
                    count4 = br.ReadUInt32();
                    rskip(8 + 4 + 8 + 4 + 4 + 8 + 4 + 4 + 4 + 12);
                    // offset5 is where the entries walked below begin.
                    rmove(offset5);
                    while (count4-- > 0)
                    {
                        refid = (uint)(br.ReadByte() * 0x00010000 + br.ReadByte() * 0x00000100 + br.ReadByte()); // is uint32 in game
                        // Each entry is 3 refid bytes, 4-byte cflags, a type byte, one skipped
                        // byte, then the size fields.
                        offset_cflag = rpos();
                        cflags = br.ReadUInt32(); // offset_cflag
                        offset_type = rpos();
                        ftype = br.ReadByte(); // offset_type
                        rskip(1);
                        offset_size = rpos();
                        // Top bits 00 give two 1-byte sizes, 01 two 2-byte sizes, 10 two 4-byte
                        // sizes; fsize_sz is their combined width.
                        if ((ftype & 0xC0) == 0x0)
                        {
                            fsize_sz = 2;
                            fsize = br.ReadByte();
                            fsizec = br.ReadByte();
                        }
                        else if ((ftype & 0xC0) == 0x40)
                        {
                            fsize_sz = 4;
                            fsize = br.ReadUInt16();
                            fsizec = br.ReadUInt16(); // seems to be uncompressed size
                        }
                        else if ((ftype & 0xC0) == 0x80)
                        {
                            fsize_sz = 8;
                            fsize = br.ReadUInt32();
                            fsizec = br.ReadUInt32(); // seems to be uncompressed size
                        }
                        offset_data = rpos();
                        // The first entry matching both the id and type 9 is decoded; later
                        // entries are ignored.
                        if (refid == charid && (ftype & 0x3F) == 0x9)
                        {
                            // Compressed data is inflated first so loadFace can read it from ms.
                            if(fsizec != 0) decompress();
                            if (loadFace())
                            {
                                ready = true;
                                MessageBox.Show("Successfully loaded face data.");
                            }
                            else
                            {
                                MessageBox.Show("Failed to decode face.");
                            }
                            return;
                        }
                        // Skips the stored data bytes to reach the next entry header.
                        rskip(fsize);
                    }
                }
                // Shown when the signature is wrong or no entry matched; a match returns before
                // this point.
                MessageBox.Show("Failed to read save.");
            }
        }
    }
}
