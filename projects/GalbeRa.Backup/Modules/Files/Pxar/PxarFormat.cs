using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;

namespace GalbeRa.Backup.Modules.Files.Pxar;

/// <summary>
/// The constants of the pxar v2 format and the helpers around its writing.
///
/// A pxar archive is a sequence of items: a type of 8 bytes in little endian, the total length of the item, then its content.
/// The directories end with a goodbye table: their children by hash of their name, arranged as a search tree, followed by a closing item —
/// without it, a restore could not find a file in a large directory.
/// </summary>
public static class PxarFormat
{
    /// <summary>Item of 16 bytes, type + length.</summary>
    public const int HeaderSize = 16;

    /// <summary>Length of the attributes: mode, flags, uid, gid and Unix date.</summary>
    public const int EntrySize = 40;

    /// <summary>
    /// Hash, offset and size, 8 bytes each.
    /// </summary>
    public const int GoodbyeItemSize = 24;

    public const ulong Entry = 15390317754838461679UL;

    /// <summary>The name of the item. It precedes each child, including the first one.</summary>
    public const ulong FileName = 1616811099762005939UL;

    public const ulong Symlink = 2880458677321849951UL;

    public const ulong Device = 11513990135812021481UL;

    public const ulong XAttr = 984883321672420611UL;

    public const ulong Hardlink = 5847533257519624821UL;

    /// <summary>The content of a file.</summary>
    public const ulong Payload = 2888067517626718757UL;

    /// <summary>First item of an archive in the split form, before the attributes of the root.</summary>
    public const ulong FormatVersion = 8290964692522148877UL;

    public const ulong Prelude = 16359844193385543451UL;

    /// <summary>
    /// Reference, in the split form, to the content of a file in the payload stream, at the offset that it indicates.
    /// The references are written in increasing order of the offsets.
    /// </summary>
    public const ulong PayloadRef = 4728002716880246654UL;

    /// <summary>First item of the payload stream.</summary>
    public const ulong PayloadStartMarker = 9461052100055813842UL;

    /// <summary>Last item of the payload stream.</summary>
    public const ulong PayloadTailMarker = 7814510113624719797UL;

    /// <summary>The reference is a position and a length, the size of the content.</summary>
    public const int PayloadRefSize = 2 * sizeof(ulong);

    public const ulong Goodbye = 3453222589790778141UL;

    /// <summary>Hash which replaces that of the file name in the item of the goodbye table which closes the directory.</summary>
    public const ulong GoodbyeTailMarker = 17248484599940388181UL;

    public const ulong ModeDirectory = 0x4000;

    public const ulong ModeFile = 0x8000;

    public const ulong ModeSymlink = 0xA000;

    /// <summary>
    /// The file type bits of a Unix mode; AddSymlinkAsync replaces them and keeps the rest.
    /// </summary>
    public const ulong ModeTypeMask = 0xF000;

    /// <summary>The first half of the key of the hash of the file names.</summary>
    private const ulong HashKey1 = 9488027908677325019UL;

    private const ulong HashKey2 = 12272057645132062653UL;

    /// <summary>
    /// Hash of a file name, SipHash 2-4 with the key of the format.
    /// It is what a goodbye table is sorted by: without the exact value, a restore does not find its files.
    /// </summary>
    public static ulong HashFileName(ReadOnlySpan<byte> name) => SipHash24(HashKey1, HashKey2, name);

    /// <summary>
    /// Sorts as a binary search tree, so that a reader does a dichotomy.
    /// Without it the restore of the large directories does not find anything.
    /// </summary>
    public static T[] ToSearchTree<T>(IReadOnlyList<T> sorted)
    {
        ArgumentNullException.ThrowIfNull(sorted);

        var tree = new T[sorted.Count];

        // An empty list gives an empty tree, and Log2 is never given 0.
        if (sorted.Count > 0)
            Place(sorted, tree, sorted.Count, 0, BitOperations.Log2((uint) sorted.Count), 0);

        return tree;
    }

    /// <summary>SipHash 2-4 with the initialization constants of the reference implementation, because there are variants whose constants differ (SipHash 1-3, for example).</summary>
    public static ulong SipHash24(ulong k0, ulong k1, ReadOnlySpan<byte> data)
    {
        var v0 = k0 ^ 0x736F6D6570736575UL;
        var v1 = k1 ^ 0x646F72616E646F6DUL;
        var v2 = k0 ^ 0x6C7967656E657261UL;
        var v3 = k1 ^ 0x7465646279746573UL;

        // Full 8-byte words are mixed first; the remaining 0 to 7 bytes go into the final word.
        var words = data.Length / 8;

        for (var i = 0; i < words; i++)
        {
            var m = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(i * 8, 8));
            v3 ^= m;
            Round(ref v0, ref v1, ref v2, ref v3);
            Round(ref v0, ref v1, ref v2, ref v3);
            v0 ^= m;
        }

        // The last word completes with the length of the message, then the final rounds.
        var final = (ulong) data.Length << 56;
        var tail = data[(words * 8)..];

        for (var i = 0; i < tail.Length; i++)
            final |= (ulong) tail[i] << (8 * i);

        v3 ^= final;
        Round(ref v0, ref v1, ref v2, ref v3);
        Round(ref v0, ref v1, ref v2, ref v3);
        v0 ^= final;

        // Finalization, then four rounds: the "4" of 2-4, where the loop and the final word each
        // took the "2".
        v2 ^= 0xFF;

        for (var i = 0; i < 4; i++)
            Round(ref v0, ref v1, ref v2, ref v3);

        return v0 ^ v1 ^ v2 ^ v3;
    }

    private static void Round(ref ulong v0, ref ulong v1, ref ulong v2, ref ulong v3)
    {
        v0 += v1;
        v1 = BitOperations.RotateLeft(v1, 13);
        v1 ^= v0;
        v0 = BitOperations.RotateLeft(v0, 32);

        v2 += v3;
        v3 = BitOperations.RotateLeft(v3, 16);
        v3 ^= v2;

        v0 += v3;
        v3 = BitOperations.RotateLeft(v3, 21);
        v3 ^= v0;

        v2 += v1;
        v1 = BitOperations.RotateLeft(v1, 17);
        v1 ^= v2;
        v2 = BitOperations.RotateLeft(v2, 32);
    }

    /// <summary>
    /// Places <paramref name="count"/> sorted elements, from <paramref name="offset"/>, in the subtree rooted at <paramref name="slot"/>.
    ///
    /// The tree is complete: every level full but the last one, which is filled from left to right.
    /// The root of each subtree is therefore the element that leaves on its left exactly the elements that this shape holds there.
    /// </summary>
    private static void Place<T>(IReadOnlyList<T> sorted, T[] tree, int count, int offset, int level, int slot)
    {
        // Example for 5 items: level 2, size 4, complete 5, last 3; sorted[3] is the root, three
        // items go left and one goes right.
        var size = 1 << level;
        var complete = size + size / 2 - 1;

        // Once the last level is more than half full, the left subtree is full at size - 1;
        // otherwise it loses what the last level lacks.
        var last = count > complete ? size - 1 : size - 1 - (complete - count);

        tree[slot] = sorted[offset + last];

        // The left part keeps the same offset; the right part starts just after the root.
        if (last > 0)
            Place(sorted, tree, last, offset, level - 1, 2 * slot + 1);

        if (last + 1 < count)
            Place(sorted, tree, count - last - 1, offset + last + 1, level - 1, 2 * slot + 2);
    }
}
