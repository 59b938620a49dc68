/*
 * Writes TEXT to FILE as two bytes per char followed by a zero char. It then writes the text's
 * length as an int, and the offset where this record ends as a long. It reads the three values
 * back from offset zero and prints them with the geometry and partition the context reports. Exit
 * code 2 means wrong arguments, 1 a refused lock, 0 success.
 */
using System;
using System.IO;
using WBFSSync;

// Writes a text and two numbers to a file through an I/O context, reads them back and prints
// them with the disk geometry and partition of the file.
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("usage: DiskIOExample FILE TEXT");
            return 2;
        }
        // OpenOrCreate makes a missing file. Leaving the using block closes the context, and with
        // it the shared handle once no other context holds it.
        using (IIOContext context = IOManager.CreateIOContext("example", args[0], FileAccess.ReadWrite, FileMode.OpenOrCreate))
        {
            IORet ret = context.Lock();
            if (ret != IORet.RET_IO_OK)
            {
                Console.WriteLine("can't lock {0}: {1}", args[0], ret);
                return 1;
            }
            context.Seek(0);
            context.Write(args[1], true);
            context.Write('\0');
            context.Write(args[1].Length);
            // Position now stands just past the int, so adding the long's own 8 bytes gives the
            // record's end: TEXT "hi" takes 4 + 2 + 4 = 10 bytes, so 18 is stored.
            context.Write(context.Position + 8);

            context.Seek(0);
            string text = context.ReadString(true);
            int length = context.ReadInt32();
            long end = context.ReadInt64();
            Console.WriteLine("text: {0}", text);
            Console.WriteLine("length: {0}, end: {1}", length, end);

            DISK_GEOMETRY geometry = context.GetDiskGeometry();
            Console.WriteLine("geometry: {0} cylinders, {1} tracks per cylinder, {2} sectors per track, {3} bytes per sector, media type {4}",
                geometry.Cylinders, geometry.TracksPerCylinder, geometry.SectorsPerTrack, geometry.BytesPerSector, geometry.MediaType);
            PARTITION_INFORMATION partition = context.GetPartitionInformation();
            Console.WriteLine("partition: offset {0}, length {1}, number {2}",
                partition.StartingOffset, partition.PartitionLength, partition.PartitionNumber);
        }
        return 0;
    }
}
