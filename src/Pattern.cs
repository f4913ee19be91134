namespace HexpatSharp;

/// <summary>A value placed in the data: where it lies, its type and how it is shown.</summary>
public abstract class Pattern
{
    /// <summary>The name it was declared with.</summary>
    public string Name { get; set; } = "";
    /// <summary>The name of its type.</summary>
    public string TypeName { get; set; } = "";
    /// <summary>Where it starts in its section.</summary>
    public ulong Offset { get; set; }
    /// <summary>How many bytes it covers.</summary>
    public ulong Size { get; set; }
    /// <summary>The byte order it is read in.</summary>
    public Endian Endian { get; set; }
    internal Section Source { get; set; } = null!;
    /// <summary>The pattern that holds it, if any.</summary>
    public Pattern? Parent { get; set; }
    internal List<Attribute> Attributes { get; } = [];
    /// <summary>The first argument of each attribute, by the attribute's name.</summary>
    public Dictionary<string, Value> AttributeValues { get; } = new(StringComparer.Ordinal);
    /// <summary>The function that formats its value (<c>[[format]]</c>).</summary>
    public string? Format { get; set; }
    /// <summary>The function that transforms its value (<c>[[transform]]</c>).</summary>
    public string? Transform { get; set; }
    /// <summary>Whether it is left out of the tree (<c>[[hidden]]</c>).</summary>
    public bool Hidden { get; set; }
    /// <summary>Whether its members stand in its place (<c>[[inline]]</c>).</summary>
    public bool Inline { get; set; }
    /// <summary>Its <c>[[comment]]</c>.</summary>
    public string? Comment { get; set; }
    /// <summary>Its <c>[[color]]</c>.</summary>
    public string? Color { get; set; }
    /// <summary>The name it is shown under (<c>[[name]]</c>).</summary>
    public string? DisplayName { get; set; }
}

/// <summary>A built-in number, character or boolean.</summary>
public sealed class ScalarPattern : Pattern
{
    /// <summary>What kind of scalar it is.</summary>
    public ScalarKind Kind { get; set; }

    /// <summary>The bytes it covers as an unsigned number, in its byte order.</summary>
    public UInt128 ReadRaw() => Source.ReadUnsigned(Offset, (int)Size, Endian);
}

/// <summary>A value of an enum type.</summary>
public sealed class EnumPattern : Pattern
{
    internal EnumDef Def { get; set; } = null!;
    /// <summary>The number the enum is read as.</summary>
    public ScalarPattern Underlying { get; set; } = null!;
}

/// <summary>A bitfield: fields of whole bits.</summary>
public sealed class BitfieldPattern : Pattern
{
    /// <summary>Its fields, in order.</summary>
    public List<BitfieldFieldPattern> Fields { get; } = [];
    /// <summary>Its fields by name.</summary>
    public Dictionary<string, BitfieldFieldPattern> ByName { get; } = new(StringComparer.Ordinal);
    /// <summary>Whether bit offsets count from the most significant bit.</summary>
    public bool MostSignificantFirst { get; set; }
}

/// <summary>A field of a bitfield.</summary>
public sealed class BitfieldFieldPattern : Pattern
{
    /// <summary>The bitfield it belongs to.</summary>
    public BitfieldPattern Owner { get; set; } = null!;
    /// <summary>Where it starts, in bits.</summary>
    public int BitOffset { get; set; }
    /// <summary>How many bits it has.</summary>
    public int BitSize { get; set; }
    /// <summary>How its bits are read.</summary>
    public ScalarKind Kind { get; set; }
    internal EnumDef? Enum { get; set; }

    /// <summary>Its bits, from the owner's bytes read in the owner's byte order.</summary>
    public UInt128 ReadBits()
    {
        UInt128 raw = Owner.Source.ReadUnsigned(Owner.Offset, (int)Owner.Size, Owner.Endian);
        int shift = Owner.MostSignificantFirst ? (int)Owner.Size * 8 - BitOffset - BitSize : BitOffset;
        UInt128 mask = BitSize >= 128 ? UInt128.MaxValue : ((UInt128)1 << BitSize) - 1;
        return (raw >> shift) & mask;
    }
}

/// <summary>An array; an array of scalars keeps no pattern for each element.</summary>
public sealed class ArrayPattern : Pattern
{
    /// <summary>The name of the elements' type.</summary>
    public string ElementTypeName { get; set; } = "";
    /// <summary>The kind of the elements when they are scalars.</summary>
    public ScalarKind? ScalarElement { get; set; }
    /// <summary>The size of a scalar element.</summary>
    public ulong ElementSize { get; set; }
    /// <summary>How many elements it has.</summary>
    public ulong Count { get; set; }
    /// <summary>Whether the elements are scalars.</summary>
    public bool IsScalar => ScalarElement != null;
    /// <summary>The elements, when they are not scalars.</summary>
    public List<Pattern> Elements { get; } = [];

    /// <summary>The element at <paramref name="index"/> of an array of scalars.</summary>
    public ScalarPattern ScalarAt(ulong index) => new()
    {
        Name = $"[{index}]",
        TypeName = ElementTypeName,
        Kind = ScalarElement!.Value,
        Offset = Offset + index * ElementSize,
        Size = ElementSize,
        Endian = Endian,
        Source = Source,
        Parent = this,
    };
}

/// <summary>A pointer and what it points at.</summary>
public sealed class PointerPattern : Pattern
{
    /// <summary>The number that holds the address.</summary>
    public ScalarPattern Pointer { get; set; } = null!;
    /// <summary>What it points at.</summary>
    public Pattern? Pointee { get; set; }
    /// <summary>The address it points at.</summary>
    public ulong Address { get; set; }
}

/// <summary>Bytes that are skipped.</summary>
public sealed class PaddingPattern : Pattern;

/// <summary>A struct or union and its members.</summary>
public sealed class StructPattern : Pattern
{
    /// <summary>Whether it is a union.</summary>
    public bool IsUnion { get; set; }
    /// <summary>Whether its members are still being placed.</summary>
    public bool Building { get; set; }
    /// <summary>Its members, in order.</summary>
    public List<Pattern> Members { get; } = [];
    /// <summary>Its local variables, by name.</summary>
    public Dictionary<string, Value> Locals { get; } = new(StringComparer.Ordinal);

    /// <summary>Adds a member.</summary>
    public void Add(Pattern member) => Members.Add(member);

    /// <summary>The member named <paramref name="name"/>, if any.</summary>
    public Pattern? Find(string name) => Members.FirstOrDefault(member => member.Name == name);
}

/// <summary>Bytes that patterns are placed in: the data, or a section a script made.</summary>
internal sealed class Section(int id, string name, byte[] data)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public byte[] Data { get; set; } = data;

    public bool InRange(ulong offset, ulong size) => offset <= (ulong)Data.Length && size <= (ulong)Data.Length - offset;

    /// <summary>Reads <paramref name="size"/> bytes at <paramref name="offset"/> as an unsigned number.</summary>
    public UInt128 ReadUnsigned(ulong offset, int size, Endian endian)
    {
        if (!InRange(offset, (ulong)size))
            throw new HexpatException($"{size} byte(s) at 0x{offset:X} lie outside the data of {Data.Length} byte(s)", 0, 0);
        UInt128 value = 0;
        for (int i = 0; i < size; i++)
            value = value << 8 | Data[offset + (ulong)(endian == Endian.Big ? i : size - 1 - i)];
        return value;
    }
}
