using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

namespace OMF_repair.Tests
{
    public class ProgramTests
    {
        // Builds an .omf file: the header, model names in 16-byte blocks, section 2, one section 3
        // entry with an empty and a non-empty name, and the sequence list. The offsets of the model
        // name blocks and of the sequence index slots go into modelPos and slotPos.
        static byte[] MakeOmf(string[] models, string[] sequences, int magic = 14,
            List<long> modelPos = null, List<long> slotPos = null)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(magic);
            writer.Write(0u);
            writer.Write(0);
            writer.Write(4u);
            writer.Write(models.Length);
            for (int i = 0; i < models.Length; i++)
            {
                writer.Write(i);
                writer.Write(16u);
                modelPos?.Add(stream.Position);
                writer.Write(Encoding.ASCII.GetBytes(models[i].PadRight(16, '\0')));
            }
            writer.Write(15);
            writer.Write(0u);
            writer.Write((short)0);

            writer.Write((short)1);
            writer.Write(Encoding.ASCII.GetBytes("group\0"));
            writer.Write((short)2);
            writer.Write(Encoding.ASCII.GetBytes("\0\u0007"));
            writer.Write((short)1);
            writer.Write(Encoding.ASCII.GetBytes("bone\0"));
            writer.Write((short)7);
            writer.Write((short)1);

            writer.Write((short)sequences.Length);
            foreach (string name in sequences)
            {
                writer.Write(Encoding.Latin1.GetBytes(name + "\0"));
                writer.Write(30);
                writer.Write((short)0);
                slotPos?.Add(stream.Position);
                writer.Write((short)-1);
                for (int ii = 0; ii < 4; ii++)
                    writer.Write(1.5f);
                writer.Write(1);
                writer.Write(Encoding.ASCII.GetBytes("event\0"));
            }
            return stream.ToArray();
        }

        // Starts the program as a user does, with the path as its one argument, and returns what
        // it printed.
        static string Run(string path)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assembly.Load("OMF_repair").EntryPoint.Invoke(null, new object[] { new[] { path } });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        static string Write(byte[] data, string name)
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void RepairWritesSequenceIndexesAndRenamesModels()
        {
            List<long> modelPos = new List<long>();
            List<long> slotPos = new List<long>();
            byte[] original = MakeOmf(new[] { "model_zero", "model_one", "model_two", "model_three" },
                new[] { "walk", "caf\u00e9", "a_sequence_name_too_long" }, 14, modelPos, slotPos);
            string path = Write(original, "unit.omf");

            string printed = Run(path);

            byte[] expected = (byte[])original.Clone();
            BitConverter.GetBytes((short)0).CopyTo(expected, slotPos[0]);
            BitConverter.GetBytes((short)1).CopyTo(expected, slotPos[1]);
            BitConverter.GetBytes((short)2).CopyTo(expected, slotPos[2]);
            Encoding.ASCII.GetBytes("walk\0").CopyTo(expected, modelPos[0]);
            // One byte per char, and a name longer than its 16-byte block is cut to fit.
            Encoding.Latin1.GetBytes("caf\u00e9\0").CopyTo(expected, modelPos[1]);
            Encoding.ASCII.GetBytes("a_sequence_name\0").CopyTo(expected, modelPos[2]);
            Assert.Equal(expected, File.ReadAllBytes(path));
            Assert.Equal(original, File.ReadAllBytes(path + ".bak"));
            Assert.Equal(new[] { "walk", "caf\u00e9", "a_sequence_name", "model_three" },
                printed.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void StopsLeaveTheFileAsRead()
        {
            byte[] good = MakeOmf(new[] { "model_zero" }, new[] { "walk" });

            // A path that doesn't end in .omf is not touched.
            string other = Write(good, "unit.txt");
            Run(other);
            Assert.Equal(good, File.ReadAllBytes(other));
            Assert.False(File.Exists(other + ".bak"));

            // A bad magic number stops the read after the backup.
            byte[] badMagic = MakeOmf(new[] { "model_zero" }, new[] { "walk" }, 13);
            string bad = Write(badMagic, "bad.omf");
            Run(bad);
            Assert.Equal(badMagic, File.ReadAllBytes(bad));
            Assert.True(File.Exists(bad + ".bak"));

            // A second run finds the .bak and stops with the first run's result in place.
            string twice = Write(good, "twice.omf");
            Run(twice);
            byte[] first = File.ReadAllBytes(twice);
            Exception again = Assert.Throws<TargetInvocationException>(() => Run(twice));
            Assert.IsType<IOException>(again.InnerException);
            Assert.Equal(first, File.ReadAllBytes(twice));

            // More sequences than model entries throws before anything is written.
            byte[] extra = MakeOmf(new[] { "model_zero" }, new[] { "walk", "run" });
            string extraPath = Write(extra, "extra.omf");
            Exception tooMany = Assert.Throws<TargetInvocationException>(() => Run(extraPath));
            Assert.IsType<ArgumentOutOfRangeException>(tooMany.InnerException);
            Assert.Equal(extra, File.ReadAllBytes(extraPath));
        }
    }
}
