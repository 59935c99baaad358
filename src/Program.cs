/*
 * Converts an Intel HEX file into a flat binary image of 32 banks of 16 KB each, written out in
 * bank order as one 512 KB file. Extended segment records pick the bank that later data records
 * fill. Reading stops at the end-of-file record or at the end of input. Any exception is caught
 * and printed as a message.
 */
using System;
using System.IO;

namespace Hex2Rom
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: Hex2Rom <infile> <outfile>");
                return;
            }

            try
            {
                // Read Intel HEX file.
                byte[][] banks = new byte[32][];
                // New arrays are zero-filled, so any byte no record writes comes out as 0 in the
                // image.
                for (int i = 0; i < banks.Length; i++)
                    banks[i] = new byte[0x4000];

                int page = 0;

                using (TextReader reader = new StreamReader(args[0]))
                {
                    string line;
                    bool done = false;

                    while (!done &&
                        (line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (string.IsNullOrEmpty(line))
                            continue;
                        if (line[0] != ':')
                            throw new InvalidDataException(
                                "Expected : on line from hex file.");

                        // Decodes every hex pair after the colon, including count, address, type
                        // and checksum; integer division drops an odd trailing character.
                        byte[] data = new byte[(line.Length - 1) / 2];
                        for (int i = 0; i < data.Length; i++)
                            data[i] = Convert.ToByte(
                                line.Substring(1 + i * 2, 2), 16);

                        // The big-endian address comes from bytes 1 and 2; the count byte at index
                        // 0 is not read.
                        ushort offset = (ushort)((data[1] << 8) + data[2]);
                        byte record_type = data[3];
                        switch (record_type)
                        {
                            // The payload length is taken from the line length minus four header
                            // bytes and the checksum, so eight decoded bytes give three data
                            // bytes. Masking wraps the address into the bank: 0x4001 lands at
                            // index 1.
                            case 0x00:
                                // Data record.
                                for (int i = 0; i < data.Length - 5; i++)
                                    banks[page][(offset + i) & 0x3FFF] = data[i + 4];
                                break;

                            case 0x01:
                                // End-of-file.
                                done = true;
                                break;

                            // Bytes 4 and 5 give the bank big-endian, so 00 03 selects bank 3.
                            case 0x02:
                                // Extended segment address record.
                                page = (data[4] << 8) + data[5];
                                if (page >= 32)
                                    throw new NotSupportedException(
                                        "Only pages between 0 and 31 are valid.");
                                break;

                            default:
                                throw new NotImplementedException(
                                    string.Format(
                                    "Unsupported hex record type '{0:X2}'.",
                                    record_type));
                        }
                    }
                }

                // The output file is only created after the whole input parses, so a bad input
                // leaves any existing output untouched.
                using (FileStream fs = new FileStream(args[1], FileMode.Create))
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    for (int i = 0; i < banks.Length; i++)
                        writer.Write(banks[i]);

                    writer.Flush();
                }
            }
            catch (Exception x)
            {
                Console.WriteLine("Error: " + x.Message);
            }
        }
    }
}
