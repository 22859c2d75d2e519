// Stand-in for DiscUtils.Vhdx.Disk (the DiscUtils VHDX library is not served by the package registry).
// Only the members the imager calls. It hands on to the served LTRData.DiscUtils.Vhd disk, so the file the
// imager names *.vhdx holds a dynamic VHD (sparse, attachable by Windows and qemu-img) instead of VHDX.
using DiscUtils.Streams;

namespace DiscUtils.Vhdx;

public sealed class Disk : IDisposable
{
    private readonly DiscUtils.Vhd.Disk _disk;

    private Disk(DiscUtils.Vhd.Disk disk) => _disk = disk;

    /// <summary>Opens an existing image from a stream.</summary>
    public Disk(Stream stream, Ownership ownsStream)
        : this(new DiscUtils.Vhd.Disk(stream, ownsStream))
    {
    }

    /// <summary>Creates a new dynamic (sparse) image of the given capacity in the stream.</summary>
    public static Disk InitializeDynamic(Stream stream, Ownership ownsStream, long capacity)
        => new(DiscUtils.Vhd.Disk.InitializeDynamic(stream, ownsStream, capacity));

    public long Capacity => _disk.Capacity;

    /// <summary>The disk's bytes, sector 0 at position 0.</summary>
    public SparseStream Content => _disk.Content;

    public void Dispose() => _disk.Dispose();
}
