/*
 * Runs the Hex2Rom entry point through reflection with console output captured, against hex files
 * in a temporary directory that Dispose removes, and checks the written image, the usage text and
 * error cases that must leave no output file.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Hex2Rom.Tests
{
    public class ProgramTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // Runs the program's own Main and returns what it printed.
        private static string Run(params string[] args)
        {
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Wrapping args makes it Main's single string[] argument instead of separate
                // parameters.
                Assembly.Load("Hex2Rom").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring in finally keeps a throwing Main from redirecting later output.
                Console.SetOut(old);
            }
            return output.ToString();
        }

        [Fact]
        public void Convert()
        {
            string hex = Path.Combine(dir, "in.hex");
            string rom = Path.Combine(dir, "out.rom");
            File.WriteAllLines(hex, new[]
            {
                ":020010001122BB",
                ":020000020005F7",
                "",
                ":033FFE00AABBCC8F",
                ":00000001FF",
                "garbage"
            });

            Assert.Equal("", Run(hex, rom));

            // 0x80000 is 32 pages of 0x4000 bytes, that is pages 0 to 31.
            byte[] expected = new byte[0x80000];
            expected[0x0010] = 0x11;
            expected[0x0011] = 0x22;
            expected[5 * 0x4000 + 0x3FFE] = 0xAA;
            expected[5 * 0x4000 + 0x3FFF] = 0xBB;
            // The type 02 record selected page 5; the third byte of the record at 0x3FFE passes
            // the page end and is expected to wrap to offset 0 of that page.
            expected[5 * 0x4000] = 0xCC;
            Assert.Equal(expected, File.ReadAllBytes(rom));
        }

        [Fact]
        public void Usage()
        {
            Assert.Equal("Usage: Hex2Rom <infile> <outfile>", Run("in.hex").Trim());
        }

        [Theory]
        [InlineData("020010001122BB", "Error: Expected : on line from hex file.")]
        [InlineData(":020000020020DC", "Error: Only pages between 0 and 31 are valid.")]
        [InlineData(":0400000300001000E9", "Error: Unsupported hex record type '03'.")]
        [InlineData(null, "Error: Could not find file")]
        public void Errors(string line, string message)
        {
            string hex = Path.Combine(dir, "in.hex");
            string rom = Path.Combine(dir, "out.rom");
            // Without a line, no input file exists, giving the missing-file case.
            if (line != null)
                File.WriteAllLines(hex, new[] { line });

            Assert.StartsWith(message, Run(hex, rom));
            Assert.False(File.Exists(rom));
        }
    }
}
