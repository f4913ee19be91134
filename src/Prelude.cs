/*
 * Each library type reads its data through ordinary members: arrays sized by template values, a
 * byte-counted array, alignment padding, null-terminated and length-prefixed strings, and a
 * pointer that is read only when its address is non-zero.
 */
namespace HexpatSharp;

/// <summary>The standard library's types, in the pattern language, which every script is run with.</summary>
internal static class Prelude
{
    /// <summary>
    /// AlignTo pads to the next multiple: at $ = 5 with Alignment 4, it pads (4 - 1) % 4 = 3 bytes.
    /// NullablePtr places its pointer over the address it just read.
    /// </summary>
    public const string Source = """
namespace std {
    struct Array<T, auto Size> {
        T data[Size];
    };

    struct ByteSizedArray<T, auto NumBytes> {
        u64 _startAddress = $;
        T array[while($ - _startAddress < NumBytes)];
    };
}

namespace std::mem {
    struct AlignTo<auto Alignment> {
        padding[(Alignment - ($ % Alignment)) % Alignment];
    } [[hidden]];

    struct Bytes<auto Size> {
        u8 bytes[Size];
    };
}

namespace std::string {
    struct NullString {
        char string[];
    };

    struct NullString16 {
        char16 string[];
    };

    struct SizedString<SizeType> {
        SizeType size;
        char string[size];
    };

    struct SizedString16<SizeType> {
        SizeType size;
        char16 string[size];
    };
}

namespace std::ptr {
    struct NullablePtr<T, PtrType> {
        PtrType address;
        if (address != 0) {
            T *value : PtrType @ $ - sizeof(PtrType);
        }
    };
}
""";
}
