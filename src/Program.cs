/*
 * Rewrites the names stored in a model file in place, after copying it to a .bak file. A first
 * pass checks the header and section ids and returns on any mismatch. It records each model name
 * slot's start and size, and the field positions of the sequences. Model slot i gets sequence i's
 * name. A second pass then writes each sequence's loop number into its field and each name into
 * its slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace OMF_repair
{
    class Program
    {
        static void Main(string[] args)
        {
            // Only the first argument is used, and only when it matches the pattern.
            if (args.Length == 0)
            {
                return;
            }
            
            string omfRegex = ".omf$";
            if (Regex.IsMatch(args[0],omfRegex))
            {
                OpenFile(args[0]);
                return;
            }
        }

        public static void OpenFile(string filename)
        {
            List<Anims> ModelCast = new List<Anims>();
            List<Anims> SequenceCast = new List<Anims>();
            // The copy is made before any check, so a file that fails the header checks still gets
            // a backup.
            File.Copy(filename, filename + ".bak");

            using (BinaryReader reader = new BinaryReader(File.Open(filename, FileMode.Open)))
            {
                //Header
                int magic = reader.ReadInt32();
                uint filesize = reader.ReadUInt32();
                if (magic != 14)
                {
                    return;
                }

                int section1_id = reader.ReadInt32();
                uint section1_size = reader.ReadUInt32();
                if (section1_id != 0 || section1_size != 4)
                {
                    return;
                }

                //Model Name Casting
                int model_totalcast = reader.ReadInt32();
                {
                    // Each entry is a model number, a slot size and a name inside that slot, so
                    // the name can later be rewritten without moving other data.
                    for (int i = 0; i < model_totalcast; i++)
                    {
                        //Skip Mention Model
                        int modelnumber = reader.ReadInt32();
                        //size of name
                        uint namesize = reader.ReadUInt32();

                        Anims anim = new Anims();
                        anim.pos = reader.BaseStream.Position;
                        anim.size = namesize;
                        anim.name = ReadSuperString(reader);
                        ModelCast.Add(anim);

                        // Skips the whole slot, not just the name: with a size of 32 and the name
                        // "run", the reader is four bytes in, and this seek moves it to the slot
                        // start plus 32.
                        reader.BaseStream.Seek(namesize + anim.pos, SeekOrigin.Begin);
                    }
                }

                int section2_id = reader.ReadInt32();
                uint section2_size = reader.ReadUInt32();
                if (section2_id != 15)
                {
                    return;
                }

                //Skip Section 2
                reader.ReadInt16();

                //Total Section 3
                short section3 = reader.ReadInt16();
                for (int i = 0; i < section3; i++)
                {
                    ReadSuperString(reader);
                    short entrycount = reader.ReadInt16();
                    for (int ii = 0; ii < entrycount; ii++)
                    {
                        // An entry whose string is empty has one byte after it, any other has an
                        // int16; both then share the int16 read below.
                        if (ReadSuperString(reader) == "")
                            reader.ReadByte();
                        else
                            reader.ReadInt16();
                        reader.ReadInt16();
                    }
                }

                //Section 4 Sequence

                short section4 = reader.ReadInt16();
                for (int i = 0; i < section4; i++)
                {
                    string sequencename = ReadSuperString(reader);
                    //Skip fps and skip something int16
                    reader.ReadInt32();
                    reader.ReadInt16();

                    Anims anim = new Anims();
                    // This points past the skipped int32 and int16, at the int16 read next, which
                    // the write pass overwrites with the loop number.
                    anim.pos = reader.BaseStream.Position;
                    anim.name = sequencename;
                    // Sequences are paired with models by order alone.
                    ModelCast[i].name = sequencename;
                    anim.index = (short)i;
                    SequenceCast.Add(anim);

                    //This is unknown part
                    reader.ReadInt16();
                    for (int ii = 0; ii < 4; ii++)
                        reader.ReadSingle();
                    int unknown = reader.ReadInt32();
                    for (int ii = 0; ii < unknown; ii++)
                        ReadSuperString(reader);
                }
            }

            // This is opened only after the reader is disposed, since File.Open without a share
            // mode asks for exclusive access.
            using (BinaryWriter writer = new BinaryWriter(File.Open(filename, FileMode.Open), Encoding.Latin1))
            {
                foreach(Anims y in SequenceCast)
                {
                    writer.Seek((int)y.pos, SeekOrigin.Begin);
                    writer.Write(y.index);
                }
                foreach (Anims x in ModelCast)
                {
                    // A name is cut to fit its stored size with the zero after it, and written one
                    // byte per char as ReadSuperString read it.
                    x.name = x.name.Substring(0, Math.Min(x.name.Length, (int)x.size - 1));
                    Console.WriteLine(x.name);
                    // For a slot of size 8 and the name "walk_fast", the cut keeps "walk_fa", and
                    // with the zero it fills exactly eight bytes.
                    writer.Seek((int)x.pos, SeekOrigin.Begin);
                    writer.Write(x.name.ToCharArray());
                    writer.Write((byte)0);
                }
            }
        }

        /// <summary>
        /// Reads bytes up to a zero or newline byte, which is consumed but not kept, and maps each
        /// byte to the char with the same code.
        /// </summary>
        static string ReadSuperString(BinaryReader reader)
        {
            string text = "";
            while (true)
            {
                byte chara = reader.ReadByte();
                if (chara == 0x00 || chara == 0x0A)
                {
                    return text;
                }
                else
                {
                    text += Convert.ToChar(chara).ToString();
                }
            }
        }

        /// <summary>
        /// Model entries use pos, size and name, while sequence entries use pos, name and index.
        /// </summary>
        public class Anims
        {
            public long pos { get; set; }
            public uint size { get; set; }
            public string name { get; set; }
            public short index { get; set; }
        }
    }
}
