using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using light;

/// <summary>
/// Static helpers only; every buffer freed here must come from malloc or realloc below, because
/// free hands it to Marshal.FreeHGlobal, and the pixel and property structs are read by casting
/// them to ushort, uint or float pointers.
/// </summary>
internal class Module1 {
    /// <summary>
    /// Allocates size bytes through malloc, so a zero size still yields a one-byte block instead of
    /// a null pointer; the block is not cleared and must be released with delete or free.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void* @new(uint size)
    {
        return malloc(size);
    }

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void delete(void* memory)
    {
        free(memory);
    }

    /// <summary>
    /// Puts a layer into the empty state without freeing anything: no size, no pixel buffer, no
    /// properties. Call it only on fresh memory or right after RawLayerRelease, since any buffers
    /// it overwrites are lost and never freed.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static RawLayer* RawLayerInit(RawLayer* layer)
    {
        layer->width_ = 0;
        layer->height_ = 0;
        layer->target_ = null;
        layer->props_.list_ = null;
        layer->props_.count_ = 0;
        return layer;
    }

    /// <summary>
    /// Makes layer a deep copy of source: its own pixel buffer, its own property array and its own
    /// copy of every property value, so releasing one layer never frees memory the other still
    /// uses.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void RawLayerAssign(RawLayer* layer, RawLayer* source)
    {
        // Self-assignment returns at once; without this the release below would free the very
        // buffers that are about to be copied.
        if (layer == source)
        {
            return;
        }
        // The old pixels and property values are freed and the fields zeroed, so a source without
        // pixels leaves target_ null here rather than pointing at freed memory.
        RawLayerRelease(layer);
        RawLayerInit(layer);
        // Each pixel is eight bytes (four 16-bit channels), hence the shift by 3: a 10x4 source
        // gives count 40 and copies 320 bytes.
        uint count = (uint)(source->width_ * source->height_);
        // Pixels are copied only when the source has a buffer; width and height are copied either
        // way, so a layer can carry a size without pixels.
        if (source->target_ != null)
        {
            layer->target_ = (RawLayerPixel*)malloc(count << 3);
            Buffer.MemoryCopy(source->target_, layer->target_, count << 3, count << 3);
        }
        layer->width_ = source->width_;
        layer->height_ = source->height_;
        int props = source->props_.count_;
        if (props > 0)
        {
            // The property array is copied byte for byte, which also copies each value_ pointer;
            // the loop below then gives every entry its own copy of its value, so the two layers
            // never share a value buffer or free one twice.
            uint bytes = (uint)(props * sizeof(RawLayerProperty));
            layer->props_.list_ = (RawLayerProperty*)malloc(bytes);
            Buffer.MemoryCopy(source->props_.list_, layer->props_.list_, bytes, bytes);
            layer->props_.count_ = props;
            for (int i = 0; i < props; i++)
            {
                RawLayerProperty* p = layer->props_.list_ + i;
                // A property whose length_ is zero still gets a one-byte block, since malloc never
                // asks the heap for zero bytes.
                byte* value = (byte*)malloc((uint)p->length_);
                Buffer.MemoryCopy(p->value_, value, p->length_, p->length_);
                p->value_ = value;
            }
        }
    }

    /// <summary>
    /// Discards the old pixels and allocates width*height new ones; the new buffer is neither
    /// cleared nor filled from the old one, and the property list is left as it is.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void RawLayerResize(RawLayer* layer, uint width, uint height)
    {
        if (layer->target_ != null)
        {
            free(layer->target_);
        }
        layer->width_ = (int)width;
        layer->height_ = (int)height;
        // The byte count is computed in uint: 256x256 pixels give 65536 << 3 = 524288 bytes, and a
        // 0x0 layer still gets a one-byte block from malloc.
        layer->target_ = (RawLayerPixel*)malloc((width * height) << 3);
    }

    [DllImport("light_native", EntryPoint = "?op@@YAXPAURawLayer@@IIPAURawLayerPixel@@@Z", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void op(RawLayer* layer, uint x, uint y, RawLayerPixel* pixel);

    /// <summary>
    /// Rounds up through Math.Ceiling; ceilf below relies on it for floats.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static double ceil(double value)
    {
        return Math.Ceiling(value);
    }

    /// <summary>
    /// The map is one struct plus a row array with room for size rows of six ushorts (12 bytes
    /// each): red, green and blue to match, then the red, green and blue to produce. count starts
    /// at 0 and only ColorCorrectMapAdd raises it.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static ColorCorrectMap* NewColorCorrectMap(uint size)
    {
        ColorCorrectMap* map = (ColorCorrectMap*)malloc((uint)sizeof(ColorCorrectMap));
        map->size = (int)size;
        map->count = 0;
        map->values = (ushort*)malloc(size * 12u);
        return map;
    }

    // Adds one row to the map: the "from" red, green, blue, then the "to" ones.
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void ColorCorrectMapAdd(ColorCorrectMap* map, ushort fromRed, ushort fromGreen, ushort fromBlue, ushort toRed, ushort toGreen, ushort toBlue)
    {
        // Rows past the capacity chosen in NewColorCorrectMap are dropped without notice; the map
        // never grows.
        if (map->count >= map->size)
        {
            return;
        }
        // Row n starts at element n*6, so the third row added (count 2) lands at elements 12 to
        // 17.
        ushort* row = map->values + map->count * 6;
        row[0] = fromRed;
        row[1] = fromGreen;
        row[2] = fromBlue;
        row[3] = toRed;
        row[4] = toGreen;
        row[5] = toBlue;
        map->count = map->count + 1;
    }

    /// <summary>
    /// The row array is freed before the struct, because its pointer lives inside the struct.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void DeleteColorCorrectMap(ColorCorrectMap* map)
    {
        free(map->values);
        free(map);
    }

    // The model holds each row as its "from" colour and the move to its "to" colour.
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static ColorCorrectModel* NewColorCorrectModel(ColorCorrectMap* map)
    {
        // Only the rows actually added (count) are copied, not the whole capacity, and the model
        // keeps no pointer into the map, so the map can be deleted as soon as the model exists.
        ColorCorrectModel* model = (ColorCorrectModel*)malloc((uint)sizeof(ColorCorrectModel));
        int count = map->count;
        model->count = count;
        model->points = (float*)malloc((uint)(count * 6 * sizeof(float)));
        for (int i = 0; i < count; i++)
        {
            ushort* row = map->values + i * 6;
            float* point = model->points + i * 6;
            for (int c = 0; c < 3; c++)
            {
                point[c] = row[c];
                // The move is computed in int before it becomes a float, so it can be negative: a
                // row from red 1000 to red 1500 stores point[0] = 1000 and point[3] = 500, while
                // one from 1500 to 1000 stores a move of -500.
                point[c + 3] = row[c + 3] - row[c];
            }
        }
        return model;
    }

    /// <summary>
    /// Frees the point array and then the model struct from NewColorCorrectModel; the map it was
    /// built from is not touched.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void DeleteColorCorrectModel(ColorCorrectModel* model)
    {
        free(model->points);
        free(model);
    }

    // Moves a colour by the model: each row pulls it by its move, weighted by the
    // inverse square distance to its "from" colour against a fixed reach, so a
    // "from" colour lands on its "to" colour and far colours barely move.
    internal unsafe static void ColorCorrectPixel(ColorCorrectModel* model, RawLayerPixel* pixel)
    {
        // Only the first three channels are read and changed; alpha in p[3] keeps its value.
        ushort* p = (ushort*)pixel;
        // The sum of weights starts at 1/16384², the weight of a point 16384 away with no move, so
        // the division below never meets zero and distant rows are damped: one row exactly 16384
        // away doubles the sum and moves the colour by half that row's move.
        float sumw = 1f / (16384f * 16384f);
        float mr = 0f, mg = 0f, mb = 0f;
        for (int i = 0; i < model->count; i++)
        {
            float* point = model->points + i * 6;
            float dr = p[0] - point[0], dg = p[1] - point[1], db = p[2] - point[2];
            float d2 = dr * dr + dg * dg + db * db;
            // An exact match takes that row's move alone and stops, since 1/d2 would be infinite;
            // the sum is set to 1 so the division below leaves the move unchanged.
            if (d2 == 0f)
            {
                sumw = 1f;
                mr = point[3];
                mg = point[4];
                mb = point[5];
                break;
            }
            // Weights fall with the square of the distance: a row 100 units away weighs 1/10000,
            // four times as much as one 200 units away.
            float w = 1f / d2;
            sumw += w;
            mr += w * point[3];
            mg += w * point[4];
            mb += w * point[5];
        }
        // The weighted mean move is added, rounded by adding 0.5, and clamped to 0..65535 before
        // the cast, so a result past either end is pinned to the end instead of wrapping around.
        p[0] = (ushort)Math.Max(0f, Math.Min(65535f, p[0] + mr / sumw + 0.5f));
        p[1] = (ushort)Math.Max(0f, Math.Min(65535f, p[1] + mg / sumw + 0.5f));
        p[2] = (ushort)Math.Max(0f, Math.Min(65535f, p[2] + mb / sumw + 0.5f));
    }

    /// <summary>
    /// Asks Marshal.AllocHGlobal for one byte when size is 0, so callers always get a real block;
    /// the memory is not cleared, and a failed allocation throws OutOfMemoryException instead of
    /// returning null.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void* malloc(uint size)
    {
        return Marshal.AllocHGlobal((IntPtr)(size == 0u ? 1u : size)).ToPointer();
    }

    /// <summary>
    /// A null pointer is skipped, which lets release routines free fields that were never set
    /// without checking them first.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void free(void* memory)
    {
        if (memory != null)
        {
            Marshal.FreeHGlobal((IntPtr)memory);
        }
    }

    /// <summary>
    /// A null pointer falls back to malloc, so a list can start with no buffer and grow from its
    /// first add; like malloc, a zero size becomes one byte, and the old contents are kept up to
    /// the smaller size.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void* realloc(void* memory, uint size)
    {
        if (memory == null)
        {
            return malloc(size);
        }
        return Marshal.ReAllocHGlobal((IntPtr)memory, (IntPtr)(size == 0u ? 1u : size)).ToPointer();
    }

    /// <summary>
    /// Answers only index 0 (primary monitor width) and index 1 (primary monitor height) from
    /// SystemInformation; any other index returns 0.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static int GetSystemMetrics(int index)
    {
        Size screen = System.Windows.Forms.SystemInformation.PrimaryMonitorSize;
        // Any index other than 0 or 1 falls through to 0.
        return index == 0 ? screen.Width : index == 1 ? screen.Height : 0;
    }

    /// <summary>
    /// The kernel32 and shell32 imports below are the wide-character forms, so every char* path or
    /// name passed to them must point at a null-terminated UTF-16 string that stays fixed for the
    /// length of the call.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int SetCurrentDirectoryW(char* path);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int FindClose(void* findHandle);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern uint GetCurrentDirectoryW(uint bufferLength, char* buffer);

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern RawLayer* ol(RawLayer* layer, RawLayer* source);

    /// <summary>
    /// Frees the pixel buffer, every property value and the property array, then nulls and zeroes
    /// those fields, so a second release, or RawLayerInit afterwards, is harmless; width_ and
    /// height_ keep their old values.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void RawLayerRelease(RawLayer* layer)
    {
        free(layer->target_);
        layer->target_ = null;
        // Each value is freed before the array that holds its pointer; freeing the array first
        // would lose the pointers.
        for (int i = 0; i < layer->props_.count_; i++)
        {
            free(layer->props_.list_[i].value_);
        }
        // The array pointer is nulled and the count reset straight after, so no later loop walks
        // freed entries.
        free(layer->props_.list_);
        layer->props_.list_ = null;
        layer->props_.count_ = 0;
    }

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void ox(RawLayer* layer);

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void oy(RawLayer* layer, char* fileName, [MarshalAs(UnmanagedType.U1)] bool option);

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void oz(RawLayer* layer, char* fileName, uint size, SamplingMode mode);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* FindFirstFileW(char* fileName, _WIN32_FIND_DATAW* findData);

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void pa(RawLayer* layer);

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void pb(RawLayer* layer);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int CloseHandle(void* handle);

    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void _CxxThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* CreateFileMappingW(void* file, _SECURITY_ATTRIBUTES* attributes, uint protect, uint maximumSizeHigh, uint maximumSizeLow, char* name);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint GetLastError();

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static extern bool pd(char* text, int length);

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int pe(char* text, int length);

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern RawLayerException* pf(RawLayerException* exception, char* message);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* CreateFileW(char* fileName, uint desiredAccess, uint shareMode, _SECURITY_ATTRIBUTES* attributes, uint creationDisposition, uint flagsAndAttributes, void* templateFile);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern uint FormatMessageW(uint flags, void* source, uint messageId, uint languageId, char* buffer, uint size, sbyte** arguments);

    /// <summary>
    /// Blocks the calling thread; the cast turns uint.MaxValue into -1, which Thread.Sleep takes as
    /// an infinite wait.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static void Sleep(uint milliseconds)
    {
        System.Threading.Thread.Sleep((int)milliseconds);
    }

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int UnmapViewOfFile(void* baseAddress);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* MapViewOfFile(void* mapping, uint desiredAccess, uint offsetHigh, uint offsetLow, uint bytesToMap);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern uint GetFileSize(void* file, uint* fileSizeHigh);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int FindNextFileW(void* findHandle, _WIN32_FIND_DATAW* findData);

    [DllImport("shell32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int SHFileOperationW(_SHFILEOPSTRUCTW* fileOperation);

    /// <summary>
    /// The property tests compare the stored type code with fixed values: 2 for string, 3 for
    /// short, 5 or 10 for rational and 11 for float, the same codes the setters below write. index
    /// must be below count_, since it is not checked here.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static bool PropertyIsString(RawLayerProperties* properties, uint index)
    {
        return properties->list_[index].type_ == 2;
    }

    /// <summary>
    /// True only for type code 3, the code PropertySetShort writes.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static bool PropertyIsShort(RawLayerProperties* properties, uint index)
    {
        return properties->list_[index].type_ == 3;
    }

    /// <summary>
    /// Two type codes count as rational here, and PropertyGetRational reads both the same way, as
    /// two uints.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static bool PropertyIsRational(RawLayerProperties* properties, uint index)
    {
        ushort type = properties->list_[index].type_;
        return type == 5 || type == 10;
    }

    /// <summary>
    /// Only type code 11 counts as float, matching what PropertyGetFloat reads.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static bool PropertyIsFloat(RawLayerProperties* properties, uint index)
    {
        return properties->list_[index].type_ == 11;
    }

    /// <summary>
    /// Replaces the value with a copy of length bytes plus a terminating zero, so length_ counts
    /// the terminator: setting three characters gives length_ 4. value1_ is reset to 0, since only
    /// PropertySetShort stores a value there.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void PropertySetString(RawLayerProperties* properties, uint index, sbyte* value, uint length)
    {
        RawLayerProperty* p = properties->list_ + index;
        // The old value is freed before the copy, so the value argument must not point into this
        // property's current buffer.
        free(p->value_);
        p->value_ = (byte*)malloc(length + 1);
        Buffer.MemoryCopy(value, p->value_, length, length);
        // The terminator is written after the copied bytes, so a later PropertyGetString can be
        // read as a C string even if the input held none.
        p->value_[length] = 0;
        p->length_ = (int)length + 1;
        p->type_ = 2;
        p->value1_ = 0;
    }

    /// <summary>
    /// Stores a 16-bit value both in a new two-byte buffer and in value1_, replacing whatever the
    /// property held before; the old buffer is freed first.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void PropertySetShort(RawLayerProperties* properties, uint index, ushort value)
    {
        RawLayerProperty* p = properties->list_ + index;
        free(p->value_);
        p->value_ = (byte*)malloc(2);
        *(ushort*)p->value_ = value;
        p->length_ = 2;
        p->type_ = 3;
        p->value1_ = value;
    }

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void pm(RawLayerProperties* properties, uint index, uint value1, uint value2);

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void pn(RawLayerProperties* properties, uint index, float value);

    /// <summary>
    /// Returns the property's own buffer, not a copy; the pointer stays valid only until the value
    /// is replaced or the layer is released. The type is not checked, so call PropertyIsString
    /// first.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static sbyte* PropertyGetString(RawLayerProperties* properties, uint index)
    {
        return (sbyte*)properties->list_[index].value_;
    }

    /// <summary>
    /// Reads the first two bytes of the value as a ushort; the caller must know the value holds at
    /// least that much.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static ushort PropertyGetShort(RawLayerProperties* properties, uint index)
    {
        return *(ushort*)properties->list_[index].value_;
    }

    /// <summary>
    /// Reads the value as two consecutive uints, numerator then denominator, so it needs at least
    /// eight bytes of value.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static void PropertyGetRational(RawLayerProperties* properties, uint index, uint* numerator, uint* denominator)
    {
        uint* value = (uint*)properties->list_[index].value_;
        *numerator = value[0];
        *denominator = value[1];
    }

    /// <summary>
    /// Reinterprets the first four bytes of the value as a float, without checking the stored type.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static float PropertyGetFloat(RawLayerProperties* properties, uint index)
    {
        return *(float*)properties->list_[index].value_;
    }

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void ps(RawLayer* layer, char* text);

    [SuppressUnmanagedCodeSecurity]
    internal unsafe static RawLayer* NewTestImage(int which)
    {
        // Test images 1..6: colour ramps, grey ramp, checkerboard, colour bars,
        // an alpha ramp and a colour circle.
        const int size = 256;
        // The layer struct comes from @new and owns a 256x256 pixel buffer; the caller must
        // RawLayerRelease it and then delete it.
        RawLayer* layer = RawLayerInit((RawLayer*)@new((uint)sizeof(RawLayer)));
        RawLayerResize(layer, size, size);
        // Pixels are written straight into the new buffer as four ushorts each, red, green, blue
        // and alpha, row after row with no padding.
        ushort* pixel = (ushort*)layer->target_;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                int r = 0, g = 0, b = 0, a = 255;
                switch (which)
                {
                    // Red rises left to right, green top to bottom, and blue falls as red rises.
                    case 1: r = x; g = y; b = 255 - x; break;
                    // A grey ramp: all three channels equal x, so the left edge is black and the
                    // right edge white.
                    case 2: r = g = b = x; break;
                    // Squares of 32 pixels: x 40 and y 10 give 1 + 0, which is odd, so that square
                    // is white.
                    case 3: r = g = b = ((x >> 5) + (y >> 5)) % 2 * 255; break;
                    case 4:
                        // Eight bars 32 pixels wide; bit 4 of the bar number turns on red, bit 2
                        // green and bit 1 blue, so bar 5 (x 160..191) is red plus blue.
                        int bar = x * 8 / size;
                        r = (bar & 4) != 0 ? 255 : 0;
                        g = (bar & 2) != 0 ? 255 : 0;
                        b = (bar & 1) != 0 ? 255 : 0;
                        break;
                    // Opaque yellow to red from top to bottom, with alpha rising from 0 at the
                    // left edge to 255 at the right.
                    case 5: r = 255; g = y; b = 0; a = x; break;
                    // Any which other than 1 to 5, zero and negatives included, draws the colour
                    // circle.
                    default:
                        // Hue follows the angle around the centre, with the three channels'
                        // cosines a third of a turn apart (2.0944 radians, about 120 degrees).
                        double dx = x - size / 2, dy = y - size / 2;
                        double angle = Math.Atan2(dy, dx);
                        r = (int)(127.5 + 127.5 * Math.Cos(angle));
                        g = (int)(127.5 + 127.5 * Math.Cos(angle - 2.0944));
                        b = (int)(127.5 + 127.5 * Math.Cos(angle + 2.0944));
                        // Opaque only inside the circle of radius 128: dx² + dy² must stay below
                        // 65536 / 4 = 16384.
                        a = dx * dx + dy * dy < size * size / 4 ? 255 : 0;
                        break;
                }
                // Multiplying by 257 maps 0..255 exactly onto 0..65535: 255 gives 65535 and 128
                // gives 32896.
                pixel[0] = (ushort)(r * 257);
                pixel[1] = (ushort)(g * 257);
                pixel[2] = (ushort)(b * 257);
                pixel[3] = (ushort)(a * 257);
                pixel = pixel + 4;
            }
        }
        return layer;
    }

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void pu();

    [DllImport("light_native", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void pv();

    /// <summary>
    /// Rounds a float up through the double version of ceil above.
    /// </summary>
    internal static float ceilf(float x)
    {
        return (float)ceil((double)x);
    }

    /// <summary>
    /// Rounds a float down through Math.Floor on a double.
    /// </summary>
    internal static float floorf(float x)
    {
        return (float)Math.Floor((double)x);
    }

    /// <summary>
    /// Frees the 24-bit target's bitmap if it has one; nothing is freed when the pointer is null.
    /// </summary>
    internal static unsafe void Target24Release(PixelTarget24bppRGB* target)
    {
        void* buffer = target->screenbitmap;
        if (buffer != null)
        {
            free(buffer);
        }
    }

    /// <summary>
    /// Sets the size of the 24-bit target and replaces its bitmap with a new, uncleared one; both
    /// cursors go back to the first byte of row 0.
    /// </summary>
    internal static unsafe void Target24Resize(PixelTarget24bppRGB* target, uint totalwidth, uint totalheight)
    {
        target->width = (int)totalwidth;
        target->height = (int)totalheight;
        // Each row is padded to a multiple of four bytes: (width + 1) * 3 rounded down to a
        // multiple of 4, which is never less than 3 * width. Width 5 gives 18 & -4 = 16 for 15
        // bytes of pixels; width 4 gives exactly 12.
        target->pitch = ((int)totalwidth + 1) * 3 & -4;
        if (target->screenbitmap != null)
        {
            free(target->screenbitmap);
        }
        // The whole bitmap is pitch * height bytes; a 0x0 target still gets one byte from malloc.
        void* buffer = malloc((uint)target->pitch * totalheight);
        target->screenbitmap = buffer;
        // bitmapbase marks the start of the current row and writebitmap the next byte to write;
        // Target24NextLine moves both.
        target->bitmapbase = (byte*)buffer;
        target->writebitmap = (byte*)buffer;
    }

    /// <summary>
    /// Writes one pixel at the cursor as three bytes, blending it with the target's background
    /// colour by alpha, and moves the cursor on by three; nothing checks for the end of the row.
    /// </summary>
    internal static unsafe void Target24WritePixel(PixelTarget24bppRGB* target, ushort r, ushort g, ushort b, ushort a)
    {
        // Opaque pixels skip the blend; a fully transparent pixel takes the background outright.
        if (a != 65535)
        {
            if (a == 0)
            {
                r = target->backR;
                g = target->backG;
                b = target->backB;
            }
            else
            {
                // Linear blend in 16-bit units: alpha 32768, red 65535 and background red 0 give
                // (0 * 32767 + 65535 * 32768) / 65535 = 32768, written as byte 128.
                uint weight = a;
                uint inverse = 65535u - a;
                r = (ushort)((target->backR * inverse + r * weight) / 65535u);
                g = (ushort)((target->backG * inverse + g * weight) / 65535u);
                b = (ushort)((target->backB * inverse + b * weight) / 65535u);
            }
        }
        // Bytes go out blue, green, red, the order of Windows 24-bit bitmaps, and only the high
        // byte of each channel is kept.
        byte* dest = target->writebitmap;
        dest[0] = (byte)(b >> 8);
        dest[1] = (byte)(g >> 8);
        dest[2] = (byte)(r >> 8);
        target->writebitmap = dest + 3;
    }

    /// <summary>
    /// Writes n pixels of the background colour at the cursor and advances it by 3 * n bytes; n = 0
    /// writes nothing.
    /// </summary>
    internal static unsafe void Target24WriteBackground(PixelTarget24bppRGB* target, uint n)
    {
        byte red = (byte)(target->backR >> 8);
        byte green = (byte)(target->backG >> 8);
        byte blue = (byte)(target->backB >> 8);
        byte* dest = target->writebitmap;
        // The background bytes are computed once before the loop, since they are the same for
        // every pixel.
        for (uint count = n; count > 0u; count--)
        {
            dest[0] = blue;
            dest[1] = green;
            dest[2] = red;
            dest = dest + 3;
        }
        target->writebitmap = dest;
    }

    /// <summary>
    /// Moves to the next row from the start of the current one, not from the write cursor, so the
    /// padding and any pixels left unwritten in the row are stepped over.
    /// </summary>
    internal static unsafe void Target24NextLine(PixelTarget24bppRGB* target)
    {
        target->bitmapbase = target->bitmapbase + target->pitch;
        target->writebitmap = target->bitmapbase;
    }

    /// <summary>
    /// Float exponent computed in double through Math.Exp.
    /// </summary>
    internal static float expf(float x)
    {
        return (float)Math.Exp((double)x);
    }

    /// <summary>
    /// Float square root computed in double through Math.Sqrt.
    /// </summary>
    internal static float sqrtf(float x)
    {
        return (float)Math.Sqrt((double)x);
    }

    internal static float sqrt(float x)
    {
        return (float)Math.Sqrt((double)x);
    }

    /// <summary>
    /// Prepares a drawer for PixelDrawerDraw: one fixed ARGB value switches it to erase mode, and
    /// any other colour is stored with each 8-bit channel widened to 16 bits.
    /// </summary>
    internal static unsafe PixelDrawer* PixelDrawerInit(PixelDrawer* drawer, Color color)
    {
        // In erase mode the colour fields are not set, because PixelDrawerDraw never reads them in
        // that mode.
        if (color.ToArgb() == -19088744)
        {
            drawer->erasemode = 1;
        }
        else
        {
            drawer->erasemode = 0;
            // The byte is repeated in the high and low halves, the same as multiplying by 257:
            // 0xAB becomes 0xABAB and 255 becomes 65535.
            drawer->r16 = (short)(color.R | color.R << 8);
            drawer->g16 = (short)(color.G | color.G << 8);
            drawer->b16 = (short)(color.B | color.B << 8);
            drawer->a16 = (short)(color.A | color.A << 8);
        }
        return drawer;
    }

    /// <summary>
    /// Paints one pixel with the drawer's colour, or in erase mode with the inverse of the pixel's
    /// own colour at its own alpha; pressure runs from 0 (no change) to 65535 (full replace).
    /// </summary>
    internal static unsafe void PixelDrawerDraw(PixelDrawer* drawer, RawLayerPixel* dest, uint pressure)
    {
        ushort* pixel = (ushort*)dest;
        ushort red;
        ushort green;
        ushort blue;
        ushort alpha;
        // Erase mode takes 65535 minus each colour channel and keeps the alpha, so at full
        // pressure the colour is inverted while the transparency stays.
        if (drawer->erasemode != 0)
        {
            red = (ushort)(65535u - pixel[0]);
            green = (ushort)(65535u - pixel[1]);
            blue = (ushort)(65535u - pixel[2]);
            alpha = pixel[3];
        }
        else
        {
            red = (ushort)drawer->r16;
            green = (ushort)drawer->g16;
            blue = (ushort)drawer->b16;
            alpha = (ushort)drawer->a16;
        }
        // Full pressure copies all four channels and zero pressure leaves the pixel untouched;
        // only pressures in between pay for the division.
        if (pressure == 65535u)
        {
            pixel[0] = red;
            pixel[1] = green;
            pixel[2] = blue;
            pixel[3] = alpha;
        }
        else if (pressure != 0u)
        {
            // Linear mix weighted by pressure: red 0, drawer red 65535 and pressure 16384 give (0
            // * 49151 + 65535 * 16384) / 65535 = 16384.
            uint inverse = 65535u - pressure;
            pixel[0] = (ushort)((pixel[0] * inverse + red * pressure) / 65535u);
            pixel[1] = (ushort)((pixel[1] * inverse + green * pressure) / 65535u);
            pixel[2] = (ushort)((pixel[2] * inverse + blue * pressure) / 65535u);
            pixel[3] = (ushort)((pixel[3] * inverse + alpha * pressure) / 65535u);
        }
    }

    /// <summary>
    /// When src exceeds dest, adds the difference scaled by rate per thousand to the counter at
    /// dest2 and caps the counter at 1000; otherwise the counter is left alone.
    /// </summary>
    internal static unsafe void AddRateDifference(uint src, uint dest, ushort* dest2, uint rate)
    {
        // The uint subtraction is read as a signed int, so a src below dest gives a negative
        // difference and nothing is added.
        int difference = (int)(src - dest);
        if (difference > 0)
        {
            uint value = (uint)(difference * (int)rate) / 1000u + *dest2;
            // Example: src 500, dest 300 and rate 250 add 200 * 250 / 1000 = 50; a counter already
            // at 980 would reach 1030 and be capped at 1000.
            if (value > 1000u)
            {
                value = 1000u;
            }
            *dest2 = (ushort)value;
        }
    }

    /// <summary>
    /// Sum of the three colour channels, 0..196605; a fully transparent pixel returns -1 so callers
    /// can tell it from black, which returns 0.
    /// </summary>
    internal static unsafe int PixelBrightness(RawLayerPixel* pix)
    {
        ushort* channel = (ushort*)pix;
        // Alpha is only tested for zero; a partly transparent pixel counts at full colour.
        if (channel[3] == 0)
        {
            return -1;
        }
        return channel[2] + channel[1] + channel[0];
    }

    /// <summary>
    /// Red minus the mean of green and blue, floored at 0, or -1 when the pixel is fully
    /// transparent.
    /// </summary>
    internal static unsafe int PixelRedness(RawLayerPixel* pix)
    {
        ushort* channel = (ushort*)pix;
        if (channel[3] == 0)
        {
            return -1;
        }
        // Example: red 60000, green 20000 and blue 10000 give 60000 - 15000 = 45000; a pixel with
        // more blue than red gives 0.
        int excess = channel[0] - (channel[2] + channel[1]) / 2;
        return excess <= 0 ? 0 : excess;
    }

    /// <summary>
    /// Green minus the mean of red and blue, floored at 0, with -1 for fully transparent pixels,
    /// the same scheme as PixelRedness.
    /// </summary>
    internal static unsafe int PixelGreenness(RawLayerPixel* pix)
    {
        ushort* channel = (ushort*)pix;
        if (channel[3] == 0)
        {
            return -1;
        }
        int excess = channel[1] - (channel[2] + channel[0]) / 2;
        return excess <= 0 ? 0 : excess;
    }

    /// <summary>
    /// Blue minus the mean of red and green, floored at 0, with -1 for fully transparent pixels.
    /// </summary>
    internal static unsafe int PixelBlueness(RawLayerPixel* pix)
    {
        ushort* channel = (ushort*)pix;
        if (channel[3] == 0)
        {
            return -1;
        }
        int excess = channel[2] - (channel[1] + channel[0]) / 2;
        return excess <= 0 ? 0 : excess;
    }

    /// <summary>
    /// Returns alpha as stored, with no -1 case: a transparent pixel gives 0.
    /// </summary>
    internal static unsafe int PixelAlpha(RawLayerPixel* pix)
    {
        return ((ushort*)pix)[3];
    }

    /// <summary>
    /// Sum of how far each channel lies from the channels' mean, so greys give 0; -1 marks a fully
    /// transparent pixel.
    /// </summary>
    internal static unsafe int PixelSaturation(RawLayerPixel* pix)
    {
        ushort* channel = (ushort*)pix;
        if (channel[3] == 0)
        {
            return -1;
        }
        int red = channel[0];
        int green = channel[1];
        int blue = channel[2];
        // Integer mean, rounded down: red 30000, green 30000, blue 0 give mean 20000 and a result
        // of 10000 + 10000 + 20000 = 40000.
        int mean = (blue + green + red) / 3;
        red = red - mean;
        green = green - mean;
        blue = blue - mean;
        return Math.Abs(blue) + Math.Abs(green) + Math.Abs(red);
    }

    /// <summary>
    /// Treats the stack as a PointList, so a PointStack must begin with the same fields; only the
    /// point buffer is freed.
    /// </summary>
    internal static unsafe void PointStackRelease(PointStack* stack)
    {
        PointListRelease((PointList*)stack);
    }

    /// <summary>
    /// Adds point (x, y) with value v only when it lies inside the stack's width and height; points
    /// outside are dropped without notice.
    /// </summary>
    internal static unsafe void PointStackPush(PointStack* stack, int x, int y, int v)
    {
        // Negative x and y are rejected first, so the uint casts below only compare values already
        // known to be non-negative.
        if (x >= 0 && y >= 0 && (uint)x < (uint)stack->width && (uint)y < (uint)stack->height)
        {
            // Each entry is three ints, x, y and v, filling the 12-byte slot that PointListAdd
            // hands back.
            int* point = (int*)PointListAdd((PointList*)stack);
            point[0] = x;
            point[1] = y;
            point[2] = v;
        }
    }

    /// <summary>
    /// Frees the point buffer; pindex and nmax are left as they are.
    /// </summary>
    internal static unsafe void PointListRelease(PointList* list)
    {
        free(list->pbase);
    }

    /// <summary>
    /// Returns a pointer to a fresh, uninitialised 12-byte slot at the end of the list, growing the
    /// buffer when full. The buffer can move when it grows, so a pointer from an earlier add must
    /// not be kept across later ones.
    /// </summary>
    internal static unsafe PointValue* PointListAdd(PointList* list)
    {
        uint needed = (uint)(list->pindex + 1);
        // The buffer grows only when the new count would pass the capacity in nmax.
        if (needed > (uint)list->nmax)
        {
            // Capacity becomes twice the needed count: the first add on an empty list gives 2
            // slots, the third add gives 6 and the seventh gives 14, so growth stays rare.
            uint capacity = needed * 2u;
            list->nmax = (int)capacity;
            list->pbase = realloc(list->pbase, capacity * 12u);
        }
        int index = list->pindex;
        // Slots are 12 bytes apart and addressed from the current base, which realloc may just
        // have moved.
        PointValue* item = (PointValue*)((byte*)list->pbase + index * 12);
        list->pindex = index + 1;
        return item;
    }

    /// <summary>
    /// The root's first pointer-sized field holds an IntPtr made from a GCHandle; the handle is
    /// freed and the field nulled, so call this once for each handle.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void GcRootRelease(GcRoot* root)
    {
        // The stored pointer is turned back into a GCHandle through its IntPtr conversion before
        // Free can be called on it.
        IntPtr handle = new IntPtr(*(void**)root);
        GCHandle gcHandle = (GCHandle)handle;
        gcHandle.Free();
        *(void**)root = null;
    }

    /// <summary>
    /// Frees the raw target's pixel buffer if one is set, for example one that RawTargetMoveToLayer
    /// did not hand over.
    /// </summary>
    internal static unsafe void RawTargetRelease(PixelTargetRaw* target)
    {
        void* buffer = target->screenbitmap;
        if (buffer != null)
        {
            free(buffer);
        }
    }

    /// <summary>
    /// Sets the target's size and gives it a new, uncleared buffer of width*height eight-byte
    /// pixels; the write cursor goes back to the first pixel. Callers then write exactly
    /// width*height pixels, row after row with no padding.
    /// </summary>
    internal static unsafe void RawTargetResize(PixelTargetRaw* target, uint totalwidth, uint totalheight)
    {
        target->width = (int)totalwidth;
        target->height = (int)totalheight;
        if (target->screenbitmap != null)
        {
            free(target->screenbitmap);
        }
        // Any old buffer is freed just before this; a 0x0 target still gets a one-byte block from
        // malloc.
        void* buffer = malloc((totalwidth * totalheight) << 3);
        target->screenbitmap = buffer;
        target->ptr = (RawLayerPixel*)buffer;
    }

    /// <summary>
    /// Stores one pixel at the cursor and steps on by one pixel; there is no bounds check, so
    /// writing more than the size given to RawTargetResize runs past the buffer.
    /// </summary>
    internal static unsafe void RawTargetWritePixel(PixelTargetRaw* target, ushort r, ushort g, ushort b, ushort a)
    {
        RawLayerPixel* dest = target->ptr;
        ushort* pixel = (ushort*)dest;
        pixel[0] = r;
        pixel[1] = g;
        pixel[2] = b;
        pixel[3] = a;
        // Pointer arithmetic on RawLayerPixel advances by a whole eight-byte pixel.
        target->ptr = dest + 1;
    }

    /// <summary>
    /// Hands the target's buffer to the layer, freeing the layer's old pixels first; the layer's
    /// properties are not touched.
    /// </summary>
    internal static unsafe void RawTargetMoveToLayer(PixelTargetRaw* target, RawLayer* layerdata)
    {
        if (layerdata->target_ != null)
        {
            free(layerdata->target_);
        }
        // Ownership moves rather than copies: the pointer is shared for a moment, then cleared in
        // the target below.
        layerdata->target_ = (RawLayerPixel*)target->screenbitmap;
        // With the target's pointer cleared, a later RawTargetRelease or RawTargetResize on it
        // will not free the layer's pixels.
        target->screenbitmap = null;
        layerdata->width_ = target->width;
        layerdata->height_ = target->height;
    }

    // A new layer holding the target's pixels and a copy of the properties of layer.
    internal static unsafe RawLayer* RawTargetToNewLayer(PixelTargetRaw* target, RawLayer* layer)
    {
        // The new layer struct comes from @new and belongs to the caller, who releases and deletes
        // it.
        RawLayer* result = RawLayerInit((RawLayer*)@new((uint)sizeof(RawLayer)));
        // The assignment also copies the source pixels, which the move below frees and replaces
        // with the target's buffer, so only the copied properties survive from layer.
        RawLayerAssign(result, layer);
        // Afterwards the target has no buffer and must be resized before any further writes.
        RawTargetMoveToLayer(target, result);
        return result;
    }

    /// <summary>
    /// Converts a view window in source pixels to fixed point with 12 fractional bits (times 4096,
    /// rounded), plus the source step per output pixel, 4096 divided by the scale.
    /// </summary>
    internal static unsafe PixelSourceScaleBase* ScaleBaseInit(PixelSourceScaleBase* scaler, uint srcwidth, uint srcheight, RawLayerPixel* srcdata, float viewx, float viewy, float viewwidth, float viewheight, float scalewidth, float scaleheight)
    {
        scaler->srcwidth = (int)srcwidth;
        scaler->srcheight = (int)srcheight;
        scaler->srcdata = srcdata;
        // Rounding adds half a unit before the floor: viewx 10.5 becomes 43008 and viewx 0.0001
        // becomes 0.
        scaler->viewx1 = (int)Math.Floor((double)(viewx * 4096f + 0.5f));
        scaler->viewy1 = (int)Math.Floor((double)(viewy * 4096f + 0.5f));
        scaler->viewx2 = (int)Math.Floor((double)((viewx + viewwidth) * 4096f + 0.5f));
        scaler->viewy2 = (int)Math.Floor((double)((viewy + viewheight) * 4096f + 0.5f));
        // Scale 2 gives a step of 2048, so each source pixel is used for two output pixels; scale
        // 0.5 gives 8192, so every other source pixel is skipped.
        scaler->viewincx = (int)Math.Floor((double)(4096f / scalewidth + 0.5f));
        scaler->viewincy = (int)Math.Floor((double)(4096f / scaleheight + 0.5f));
        return scaler;
    }

    /// <summary>
    /// Rotates a quarter turn clockwise into the raw target: the output is height wide and width
    /// tall, and each output row is one source column read from the bottom row up.
    /// </summary>
    internal static unsafe void RawRotateClockwise(RawRotateClockwiseJob* job)
    {
        PixelTargetRaw* target = job->target;
        int width = job->width;
        int height = job->height;
        // The size is swapped when resizing, because the output's rows are the source's columns.
        RawTargetResize(target, (uint)height, (uint)width);
        for (int column = 0; column < width; column++)
        {
            // Each column starts at the last source row: in a 3x2 source, column 0 starts at pixel
            // 3 and then steps back to pixel 0.
            RawLayerPixel* source = job->source + ((height - 1) * width + column);
            for (int row = 0; row < height; row++)
            {
                ushort* pixel = (ushort*)source;
                RawTargetWritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                // Stepping back by width moves up one row in the same column.
                source = source - width;
            }
        }
    }

    /// <summary>
    /// Turns the image half a turn: output rows are source rows from last to first, each read right
    /// to left, so the source is read backwards from its last pixel.
    /// </summary>
    internal static unsafe void RawRotate180(RawRotate180Job* job)
    {
        PixelTargetRaw* target = job->target;
        int width = job->width;
        int height = job->height;
        RawTargetResize(target, (uint)width, (uint)height);
        // rowEnd marks one past the last pixel of the current source row, and drops by width after
        // each row.
        int rowEnd = width * height;
        for (int row = 0; row < height; row++)
        {
            RawLayerPixel* source = job->source + (rowEnd - 1);
            for (int column = 0; column < width; column++)
            {
                ushort* pixel = (ushort*)source;
                RawTargetWritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                source = source - 1;
            }
            rowEnd = rowEnd - width;
        }
    }

    /// <summary>
    /// Rotates a quarter turn counter-clockwise: output row k is source column width-1-k, read from
    /// top to bottom.
    /// </summary>
    internal static unsafe void RawRotateCounterClockwise(RawRotateCounterClockwiseJob* job)
    {
        PixelTargetRaw* target = job->target;
        int width = job->width;
        int height = job->height;
        RawTargetResize(target, (uint)height, (uint)width);
        // Columns are taken from the right edge leftwards, so the rightmost column becomes the top
        // output row.
        for (int column = width - 1; column >= 0; column--)
        {
            RawLayerPixel* source = job->source + column;
            for (int row = 0; row < height; row++)
            {
                ushort* pixel = (ushort*)source;
                RawTargetWritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                source = source + width;
            }
        }
    }

    /// <summary>
    /// Flips vertically: source rows are copied from last to first, each left to right.
    /// </summary>
    internal static unsafe void RawFlipVertical(RawFlipVerticalJob* job)
    {
        PixelTargetRaw* target = job->target;
        int width = job->width;
        int height = job->height;
        RawTargetResize(target, (uint)width, (uint)height);
        for (int row = height - 1; row >= 0; row--)
        {
            RawLayerPixel* source = job->source + row * width;
            for (int column = 0; column < width; column++)
            {
                ushort* pixel = (ushort*)source;
                RawTargetWritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                source = source + 1;
            }
        }
    }

    /// <summary>
    /// Mirrors horizontally: each row is copied in the same order but read from its right end.
    /// </summary>
    internal static unsafe void RawMirror(RawMirrorJob* job)
    {
        PixelTargetRaw* target = job->target;
        int width = job->width;
        int height = job->height;
        RawTargetResize(target, (uint)width, (uint)height);
        for (int row = 0; row < height; row++)
        {
            // The start is the last pixel of row row: in a 4-wide source, row 1 starts at pixel 7.
            RawLayerPixel* source = job->source + (row * width + width - 1);
            for (int column = 0; column < width; column++)
            {
                ushort* pixel = (ushort*)source;
                RawTargetWritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                source = source - 1;
            }
        }
    }

    /// <summary>
    /// Copies the source rectangle at (destx, desty) of size tw x th, clipped to the source, into
    /// the raw target; a rectangle that misses the source entirely leaves a 0x0 target.
    /// </summary>
    internal static unsafe void RawCrop(RawCropJob* job)
    {
        PixelTargetRaw* target = job->target;
        int width = job->width;
        int height = job->height;
        int x = job->destx;
        int y = job->desty;
        int cropWidth = job->tw;
        int cropHeight = job->th;
        // A rectangle that starts left of the source loses the part outside: width 100, x -10 and
        // tw 30 give a 20-wide crop starting at 0.
        if (x < 0)
        {
            cropWidth = x + cropWidth;
            x = 0;
        }
        if (y < 0)
        {
            cropHeight = y + cropHeight;
            y = 0;
        }
        // A rectangle running past the right edge is shortened to the edge: x 90 and tw 30 in a
        // 100-wide source keep 10 columns.
        if (cropWidth + x > width)
        {
            cropWidth = width - x;
        }
        if (cropHeight + y > height)
        {
            cropHeight = height - y;
        }
        // Zero or negative sizes after clipping mean no overlap at all.
        if (cropWidth >= 1 && cropHeight >= 1)
        {
            RawTargetResize(target, (uint)cropWidth, (uint)cropHeight);
            // The source pointer starts at the crop's top-left pixel.
            RawLayerPixel* source = job->source + (y * width + x);
            for (int row = 0; row < cropHeight; row++)
            {
                for (int column = 0; column < cropWidth; column++)
                {
                    ushort* pixel = (ushort*)source;
                    RawTargetWritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    source = source + 1;
                }
                // After each crop row the pointer skips the rest of the source row, landing on the
                // crop's left edge one row down.
                source = source + (width - cropWidth);
            }
        }
        else
        {
            // No overlap still leaves a valid 0x0 target with a one-byte buffer.
            RawTargetResize(target, 0u, 0u);
        }
    }

    /// <summary>
    /// Copies the scaler's source and fixed-point view fields into the job and links the raw
    /// target, so a scaler set up by ScaleBaseInit or ScaleBaseAlign can drive RawScaleRender.
    /// </summary>
    internal static unsafe RawScaleJob* RawScaleInit(RawScaleJob* job, PixelTargetRaw* target, PixelSourceScaleBase* scaler)
    {
        job->srcwidth = scaler->srcwidth;
        job->srcheight = scaler->srcheight;
        job->srcdata = scaler->srcdata;
        job->viewx1 = scaler->viewx1;
        job->viewy1 = scaler->viewy1;
        job->viewx2 = scaler->viewx2;
        job->viewy2 = scaler->viewy2;
        job->viewincx = scaler->viewincx;
        job->viewincy = scaler->viewincy;
        job->target = target;
        return job;
    }

    /// <summary>
    /// Nearest-neighbour scaling of the view window into the raw target: each output pixel takes
    /// the source pixel its fixed-point position falls in, and positions outside the source become
    /// transparent black.
    /// </summary>
    internal static unsafe void RawScaleRender(RawScaleJob* job)
    {
        PixelTargetRaw* target = job->target;
        int srcWidth = job->srcwidth;
        int srcHeight = job->srcheight;
        int incX = job->viewincx;
        int incY = job->viewincy;
        // The output size is the number of steps needed to cover the window, rounded up: x1 0, x2
        // 40960 (10 pixels) and step 8192 give (40960 + 8191) / 8192 = 5 columns.
        RawTargetResize(target, (uint)((job->viewx2 + (incX - job->viewx1) - 1) / incX), (uint)((job->viewy2 + (incY - job->viewy1) - 1) / incY));
        for (int y = job->viewy1; y < job->viewy2; y = incY + y)
        {
            // Shifting right by 12 drops the fraction; negative positions shift to negative rows,
            // which the bounds check below rejects.
            int row = y >> 12;
            for (int x = job->viewx1; x < job->viewx2; x = incX + x)
            {
                int column = x >> 12;
                // Every step writes exactly one pixel, in range or not, so the count matches the
                // size set by the resize above.
                if (row >= 0 && row < srcHeight && column >= 0 && column < srcWidth)
                {
                    ushort* pixel = (ushort*)(job->srcdata + (column + row * srcWidth));
                    RawTargetWritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                }
                else
                {
                    // Out-of-source positions are written as all-zero pixels, fully transparent.
                    RawTargetWritePixel(target, 0, 0, 0, 0);
                }
            }
        }
    }

    /// <summary>
    /// Unmaps the view and closes the mapping and file handles, skipping any that were never
    /// opened; the fields themselves are not reset.
    /// </summary>
    internal static unsafe void FileMapClose(FileMap* map)
    {
        if (map->view_base != null)
        {
            UnmapViewOfFile(map->view_base);
        }
        // -1 is INVALID_HANDLE_VALUE, so those handles are skipped rather than passed to
        // CloseHandle.
        if ((int)map->mapping_handle != -1)
        {
            CloseHandle(map->mapping_handle);
        }
        if ((int)map->file_handle != -1)
        {
            CloseHandle(map->file_handle);
        }
    }

    /// <summary>
    /// Skips spaces, reads decimal digits and leaves *pos just after the last digit. No digits
    /// returns 0 with *pos past the spaces; signs are not accepted. Parsing " 12:30" from 0 returns
    /// 12 with *pos 3.
    /// </summary>
    internal static unsafe int ParseNumber(string s, int* pos)
    {
        int index = *pos;
        int length = s.Length;
        // Only the space character is skipped; tabs and other whitespace stop the scan.
        while (index < length && s[index] == ' ')
        {
            index = index + 1;
        }
        int value = 0;
        while (index < length)
        {
            char ch = s[index];
            if (ch < '0' || ch > '9')
            {
                break;
            }
            // Subtracting 48, the code of '0', turns a digit character into its value: after "1",
            // reading "2" gives 2 + 1 * 10 = 12.
            value = ch + value * 10 - 48;
            index = index + 1;
        }
        *pos = index;
        // The caller resumes from *pos, for example with SkipSeparator before the next
        // ParseNumber.
        return value;
    }

    /// <summary>
    /// Skips spaces and then at most one colon: in " 12:30", after ParseNumber has moved *pos to 3
    /// this moves it to 4, ready to read 30.
    /// </summary>
    internal static unsafe void SkipSeparator(string s, int* pos)
    {
        int index = *pos;
        int length = s.Length;
        while (index < length && s[index] == ' ')
        {
            index = index + 1;
        }
        // A second colon in a row is left for the caller; only one is consumed.
        if (index < length && s[index] == ':')
        {
            index = index + 1;
        }
        *pos = index;
    }

    /// <summary>
    /// Crops like RawCrop and rotates the crop a quarter turn clockwise into the 24-bit target,
    /// blending alpha with its background: each output row is one crop column read from its bottom
    /// row up.
    /// </summary>
    internal static unsafe void Target24CropRotate(Target24CropRotateJob* job)
    {
        PixelTarget24bppRGB* target = job->target;
        int width = job->width;
        int height = job->height;
        int x = job->destx;
        int y = job->desty;
        int cropWidth = job->tw;
        int cropHeight = job->th;
        if (x < 0)
        {
            cropWidth = x + cropWidth;
            x = 0;
        }
        if (y < 0)
        {
            cropHeight = y + cropHeight;
            y = 0;
        }
        if (cropWidth + x > width)
        {
            cropWidth = width - x;
        }
        if (cropHeight + y > height)
        {
            cropHeight = height - y;
        }
        if (cropWidth >= 1 && cropHeight >= 1)
        {
            // Size arguments are swapped because the output is as wide as the crop is tall.
            Target24Resize(target, (uint)cropHeight, (uint)cropWidth);
            // Reading begins at the bottom-left pixel of the crop, the first pixel of the first
            // output row.
            RawLayerPixel* columnStart = job->source + ((y + cropHeight - 1) * width + x);
            for (int column = 0; column < cropWidth; column++)
            {
                RawLayerPixel* source = columnStart;
                for (int row = 0; row < cropHeight; row++)
                {
                    ushort* pixel = (ushort*)source;
                    Target24WritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    // Moving back by the source width climbs one row in the same column.
                    source = source - width;
                }
                // NextLine after each output row steps over the row padding of the 24-bit bitmap.
                Target24NextLine(target);
                columnStart = columnStart + 1;
            }
        }
        else
        {
            Target24Resize(target, 0u, 0u);
        }
    }

    /// <summary>
    /// Copies a clipped crop of the source into the 24-bit target, blending each pixel with the
    /// background by its alpha; no overlap leaves a 0x0 target.
    /// </summary>
    internal static unsafe void Target24Crop(Target24CropJob* job)
    {
        PixelTarget24bppRGB* target = job->target;
        int width = job->width;
        int height = job->height;
        int x = job->destx;
        int y = job->desty;
        int cropWidth = job->tw;
        int cropHeight = job->th;
        if (x < 0)
        {
            cropWidth = x + cropWidth;
            x = 0;
        }
        if (y < 0)
        {
            cropHeight = y + cropHeight;
            y = 0;
        }
        if (cropWidth + x > width)
        {
            cropWidth = width - x;
        }
        if (cropHeight + y > height)
        {
            cropHeight = height - y;
        }
        if (cropWidth >= 1 && cropHeight >= 1)
        {
            // Unlike the raw crop, each output row is followed by Target24NextLine so the writes
            // land at the start of the next padded row.
            Target24Resize(target, (uint)cropWidth, (uint)cropHeight);
            RawLayerPixel* source = job->source + (y * width + x);
            for (int row = 0; row < cropHeight; row++)
            {
                for (int column = 0; column < cropWidth; column++)
                {
                    ushort* pixel = (ushort*)source;
                    Target24WritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    source = source + 1;
                }
                // The bitmap and source pointers advance separately: the bitmap by its padded
                // pitch, the source to the crop's left edge one row down.
                Target24NextLine(target);
                source = source + (width - cropWidth);
            }
        }
        else
        {
            Target24Resize(target, 0u, 0u);
        }
    }

    /// <summary>
    /// The 24-bit form of RawRotateClockwise: the same reading order, with alpha blended against
    /// the background and each output row closed by Target24NextLine.
    /// </summary>
    internal static unsafe void Target24RotateClockwise(Target24RotateClockwiseJob* job)
    {
        PixelTarget24bppRGB* target = job->target;
        int width = job->width;
        int height = job->height;
        // The output is height pixels wide and width rows tall.
        Target24Resize(target, (uint)height, (uint)width);
        for (int column = 0; column < width; column++)
        {
            RawLayerPixel* source = job->source + ((height - 1) * width + column);
            for (int row = 0; row < height; row++)
            {
                ushort* pixel = (ushort*)source;
                Target24WritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                source = source - width;
            }
            // Each source column fills one padded output row.
            Target24NextLine(target);
        }
    }

    /// <summary>
    /// Copies the whole source into the 24-bit target unrotated, converting each pixel to three
    /// background-blended bytes and moving to the next padded row after each source row.
    /// </summary>
    internal static unsafe void Target24Copy(Target24CopyJob* job)
    {
        PixelTarget24bppRGB* target = job->target;
        int width = job->width;
        int height = job->height;
        Target24Resize(target, (uint)width, (uint)height);
        RawLayerPixel* source = job->source;
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                ushort* pixel = (ushort*)source;
                Target24WritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                source = source + 1;
            }
            // Without this the next row would start straight after the last pixel and ignore the
            // padding.
            Target24NextLine(target);
        }
    }

    /// <summary>
    /// Clamps the fixed-point view to the source and then stretches it to a whole number of steps,
    /// extending on the side with more room left.
    /// </summary>
    internal static unsafe void ScaleBaseAlign(PixelSourceScaleBase* scaler)
    {
        // The clamping happens before the step counts are taken, so the counts describe only the
        // part inside the source.
        if (scaler->viewx1 < 0)
        {
            scaler->viewx1 = 0;
        }
        int maxX = scaler->srcwidth << 12;
        if (scaler->viewx2 > maxX)
        {
            scaler->viewx2 = maxX;
        }
        if (scaler->viewy1 < 0)
        {
            scaler->viewy1 = 0;
        }
        int maxY = scaler->srcheight << 12;
        if (scaler->viewy2 > maxY)
        {
            scaler->viewy2 = maxY;
        }
        // With the window fixed to the source, the row and column counts are the steps needed to
        // cover it, rounded up as in the renderers.
        int incX = scaler->viewincx;
        int x1 = scaler->viewx1;
        int x2 = scaler->viewx2;
        // Example: x1 4096, x2 20480 and step 6144 span 16384 units, which needs 3 steps covering
        // 18432.
        int columns = (x2 + (incX - x1) - 1) / incX;
        int incY = scaler->viewincy;
        int y1 = scaler->viewy1;
        int y2 = scaler->viewy2;
        int rows = (y2 + (incY - y1) - 1) / incY;
        // When the room past x2 is smaller than x1, the window grows to the left; otherwise it
        // grows to the right. In the example, 40960 - 20480 is not below 4096, so x2 becomes 4096
        // + 18432 = 22528.
        if (maxX - x2 < x1)
        {
            scaler->viewx1 = x2 - incX * columns;
        }
        else
        {
            // The renderers still check every position against the source, so an edge pushed
            // slightly past it only yields background or skipped pixels.
            scaler->viewx2 = incX * columns + x1;
        }
        if (maxY - y2 < y1)
        {
            scaler->viewy1 = y2 - incY * rows;
        }
        else
        {
            scaler->viewy2 = incY * rows + y1;
        }
    }

    /// <summary>
    /// Converts the fixed-point window back to source-pixel units as a float rectangle: viewx1
    /// 43008 becomes x 10.5.
    /// </summary>
    internal static unsafe RectangleF ScaleBaseViewRect(PixelSourceScaleBase* scaler)
    {
        int y1 = scaler->viewy1;
        int x1 = scaler->viewx1;
        // Width and height come from the differences, so they reflect any stretching done by
        // ScaleBaseAlign.
        return new RectangleF(x1 / 4096f, y1 / 4096f, (scaler->viewx2 - x1) / 4096f, (scaler->viewy2 - y1) / 4096f);
    }

    /// <summary>
    /// Nearest-neighbour scaling into the 24-bit target: in-range positions are blended with the
    /// background by their alpha, and positions outside the source show the background colour.
    /// </summary>
    internal static unsafe void Target24ScaleRender(Target24ScaleJob* job)
    {
        PixelTarget24bppRGB* target = job->target;
        int srcWidth = job->srcwidth;
        int srcHeight = job->srcheight;
        RawLayerPixel* data = job->srcdata;
        int x1 = job->viewx1;
        int y1 = job->viewy1;
        int x2 = job->viewx2;
        int y2 = job->viewy2;
        int incX = job->viewincx;
        int incY = job->viewincy;
        // columns matches the resize width, and is reused to fill a whole row of background when
        // the row lies outside the source.
        int columns = (x2 + (incX - x1) - 1) / incX;
        Target24Resize(target, (uint)columns, (uint)((y2 + (incY - y1) - 1) / incY));
        for (int y = y1; y < y2; y = incY + y)
        {
            int row = y >> 12;
            // The row test is done once per output row, so a whole row outside the source costs a
            // single background fill.
            if (row >= 0 && row < srcHeight)
            {
                int rowOffset = row * srcWidth;
                for (int x = x1; x < x2; x = incX + x)
                {
                    int column = x >> 12;
                    // Within a valid row, each column outside the source gets one background
                    // pixel, keeping the cursor in step with the output.
                    if (column >= 0 && column < srcWidth)
                    {
                        ushort* pixel = (ushort*)(data + (column + rowOffset));
                        Target24WritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    }
                    else
                    {
                        Target24WriteBackground(target, 1u);
                    }
                }
            }
            else
            {
                // A row outside the source is filled with background in one call, then closed by
                // NextLine like any other row.
                Target24WriteBackground(target, (uint)columns);
            }
            // The call to NextLine comes after every row, including background rows, so rows stay
            // aligned with the padded pitch.
            Target24NextLine(target);
        }
    }

    // Target24ScaleRender with each screen pixel the mean of samples x samples
    // points of the source spread over its width and height.
    internal static unsafe void Target24SampleRender(Target24ScaleJob* job, int samples)
    {
        PixelTarget24bppRGB* target = job->target;
        int srcWidth = job->srcwidth;
        int srcHeight = job->srcheight;
        int x1 = job->viewx1;
        int y1 = job->viewy1;
        int incX = job->viewincx;
        int incY = job->viewincy;
        int columns = (job->viewx2 + (incX - x1) - 1) / incX;
        int rows = (job->viewy2 + (incY - y1) - 1) / incY;
        // The output size follows the same rounded-up step count as Target24ScaleRender.
        Target24Resize(target, (uint)columns, (uint)rows);
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < columns; x++)
            {
                uint r = 0, g = 0, b = 0, a = 0, n = 0;
                for (int sy = 0; sy < samples; sy++)
                {
                    // Sample offsets split one step evenly: step 8192 and 2 samples place the rows
                    // at offsets 0 and 4096, one source pixel apart.
                    int row = (y1 + y * incY + sy * incY / samples) >> 12;
                    for (int sx = 0; sx < samples; sx++)
                    {
                        // Column offsets follow the same split within the step, so a screen pixel
                        // averages a samples x samples grid.
                        int column = (x1 + x * incX + sx * incX / samples) >> 12;
                        // Samples outside the source are left out of the count rather than counted
                        // as background.
                        if (row >= 0 && row < srcHeight && column >= 0 && column < srcWidth)
                        {
                            ushort* pixel = (ushort*)(job->srcdata + (column + row * srcWidth));
                            r += pixel[0];
                            g += pixel[1];
                            b += pixel[2];
                            a += pixel[3];
                            n++;
                        }
                    }
                }
                // Only when no sample landed in the source does the pixel show the background;
                // samples of 0 or less give background everywhere.
                if (n == 0u)
                {
                    Target24WriteBackground(target, 1u);
                }
                else
                {
                    // Each channel is the integer mean of the in-range samples, and the mean alpha
                    // then blends it with the background.
                    Target24WritePixel(target, (ushort)(r / n), (ushort)(g / n), (ushort)(b / n), (ushort)(a / n));
                }
            }
            Target24NextLine(target);
        }
    }

    /// <summary>
    /// Copies the scaler's fields into a 24-bit scale job and links the target, the same fields
    /// RawScaleInit copies for raw targets.
    /// </summary>
    internal static unsafe Target24ScaleJob* Target24ScaleInit(Target24ScaleJob* job, PixelTarget24bppRGB* target, PixelSourceScaleBase* scaler)
    {
        job->srcwidth = scaler->srcwidth;
        job->srcheight = scaler->srcheight;
        job->srcdata = scaler->srcdata;
        job->viewx1 = scaler->viewx1;
        job->viewy1 = scaler->viewy1;
        job->viewx2 = scaler->viewx2;
        job->viewy2 = scaler->viewy2;
        job->viewincx = scaler->viewincx;
        job->viewincy = scaler->viewincy;
        job->target = target;
        return job;
    }

    /// <summary>
    /// Works out how to walk a bitmap for its orientation: start is the byte offset of the first
    /// pixel read, inc the byte step to the next pixel in an output row, stride the step to the
    /// next output row, and flipped says output width and height are swapped.
    /// </summary>
    internal static unsafe void BitmapOrientation(PixelSourceBitmapBase* source, int bytesPerPixel, int* start, int* inc, int* stride, bool* flipped)
    {
        int width = source->width;
        int height = source->height;
        int lineStride = source->stride;
        // The cases are told apart by their offsets alone; the enum names are not relied on.
        switch (source->orient)
        {
            // Each source row is read top to bottom, each from right to left.
            case OrientationList.LEFT_TOP:
                *start = (width - 1) * bytesPerPixel;
                *inc = -bytesPerPixel;
                *stride = lineStride;
                *flipped = false;
                break;
            // Rows are read from the bottom up, each from left to right.
            case OrientationList.TOP_RIGHT:
                *start = (height - 1) * lineStride;
                *inc = bytesPerPixel;
                *stride = -lineStride;
                *flipped = false;
                break;
            // Rows are read from the bottom up and right to left, which turns the image half a
            // turn.
            case OrientationList.RIGHT_BOTTOM:
                *start = (height - 1) * lineStride + (width - 1) * bytesPerPixel;
                *inc = -bytesPerPixel;
                *stride = -lineStride;
                *flipped = false;
                break;
            // Output rows are source columns from left to right, each read downward, since inc
            // moves one line and stride one pixel.
            case OrientationList.TOP_LEFT:
                *start = 0;
                *inc = lineStride;
                *stride = bytesPerPixel;
                *flipped = true;
                break;
            // Output rows are source columns from the rightmost leftwards, each read downward.
            case OrientationList.RIGHT_TOP:
                *start = (width - 1) * bytesPerPixel;
                *inc = lineStride;
                *stride = -bytesPerPixel;
                *flipped = true;
                break;
            // Output rows are source columns from the rightmost leftwards, each read from the
            // bottom line up.
            case OrientationList.BOTTOM_RIGHT:
                *start = (height - 1) * lineStride + (width - 1) * bytesPerPixel;
                *inc = -lineStride;
                *stride = -bytesPerPixel;
                *flipped = true;
                break;
            // Output rows are source columns from left to right, each read from the bottom line
            // up.
            case OrientationList.LEFT_BOTTOM:
                *start = (height - 1) * lineStride;
                *inc = -lineStride;
                *stride = bytesPerPixel;
                *flipped = true;
                break;
            // Any other orientation value reads the bitmap as stored: top row first, left to
            // right.
            default:
                *start = 0;
                *inc = bytesPerPixel;
                *stride = lineStride;
                *flipped = false;
                break;
        }
    }

    /// <summary>
    /// Stores the bitmap's size, byte stride, orientation and data in the job with its raw target;
    /// the job must share the PixelSourceBitmapBase layout because the renderer casts it to that
    /// type.
    /// </summary>
    internal static unsafe RawBitmapSourceJob* RawBitmapSourceInit(RawBitmapSourceJob* job, PixelTargetRaw* target, uint width, uint height, int stride, OrientationList orient, byte* data)
    {
        job->width = (int)width;
        job->height = (int)height;
        job->stride = stride;
        job->orient = orient;
        job->data = data;
        job->target = target;
        return job;
    }

    // Reads a 32-bit BGRA bitmap into the raw target, turned as its orientation says.
    internal static unsafe void RawBitmapSourceRender(RawBitmapSourceJob* job)
    {
        int start, inc, stride;
        bool flipped;
        // Four bytes per pixel, so inc and stride come back in bytes for 32-bit data.
        BitmapOrientation((PixelSourceBitmapBase*)job, 4, &start, &inc, &stride, &flipped);
        // When the walk follows columns, the output is as wide as the source is tall.
        int width = flipped ? job->height : job->width;
        int height = flipped ? job->width : job->height;
        RawTargetResize(job->target, (uint)width, (uint)height);
        for (int row = 0; row < height; row++)
        {
            // Each output row starts stride bytes after the previous one; stride may be negative
            // for bottom-up or column walks.
            byte* source = job->data + (start + row * stride);
            for (int column = 0; column < width; column++)
            {
                // Bytes are blue, green, red, alpha at offsets 0 to 3, each widened to 16 bits by
                // multiplying by 257.
                RawTargetWritePixel(job->target, (ushort)(source[2] * 257), (ushort)(source[1] * 257), (ushort)(source[0] * 257), (ushort)(source[3] * 257));
                source = source + inc;
            }
        }
    }

    /// <summary>
    /// Composites a source pixel over the destination: its alpha scaled by the layer transparency
    /// sets the strength, and the result keeps the destination's coverage under the new pixel.
    /// </summary>
    internal static unsafe void MixOverlay(PixelMixerOverlay* mixer, RawLayerPixel* dest, ushort r, ushort g, ushort b, ushort a)
    {
        // Strength is alpha times transparency on the 0..65535 scale: alpha 65535 with
        // transparency 32768 gives 32768.
        uint strength = (uint)(a * mixer->transparency) / 65535u;
        if (strength != 0u)
        {
            ushort* pixel = (ushort*)dest;
            // At full strength the source replaces the pixel outright, alpha included.
            if (strength == 65535u)
            {
                pixel[0] = r;
                pixel[1] = g;
                pixel[2] = b;
                pixel[3] = a;
            }
            else
            {
                uint destAlpha = pixel[3];
                // An empty destination takes the source as it is, its own alpha kept without the
                // transparency scaling.
                if (destAlpha == 0u)
                {
                    pixel[0] = r;
                    pixel[1] = g;
                    pixel[2] = b;
                    pixel[3] = a;
                }
                else
                {
                    // Weights are kept times 65535 in 64-bit integers, so products of a channel
                    // and a weight (up to about 2.8e14) cannot overflow.
                    ulong srcWeight = strength * 65535u;
                    ulong destFull = destAlpha * 65535u;
                    ulong overlap = destAlpha * strength;
                    ulong divisor;
                    // New alpha is destination plus strength minus their overlap: two half-covered
                    // layers (32768 each) give 32768 * 98302 / 65535 = 49152, three quarters.
                    if (destAlpha != 65535u)
                    {
                        divisor = destFull - overlap + srcWeight;
                        pixel[3] = (ushort)(divisor / 65535ul);
                    }
                    else
                    {
                        // 4294836225 is 65535 * 65535, the value the general formula reaches when
                        // the destination is opaque; the result stays opaque.
                        divisor = 4294836225ul;
                        pixel[3] = 65535;
                    }
                    // The destination colour counts only for the part the source leaves uncovered:
                    // opaque destination, strength 32768 and red d give d * 32767 / 65535 + r *
                    // 32768 / 65535, an even mix.
                    ulong destWeight = destFull - overlap;
                    pixel[0] = (ushort)((pixel[0] * destWeight + r * srcWeight) / divisor);
                    pixel[1] = (ushort)((pixel[1] * destWeight + g * srcWeight) / divisor);
                    pixel[2] = (ushort)((pixel[2] * destWeight + b * srcWeight) / divisor);
                }
            }
        }
    }

    /// <summary>
    /// Composites a source pixel beneath the destination: it shows only where the destination is
    /// not opaque, and the destination keeps its full weight.
    /// </summary>
    internal static unsafe void MixUnderlay(PixelMixerUnderlay* mixer, RawLayerPixel* dest, ushort r, ushort g, ushort b, ushort a)
    {
        ushort* pixel = (ushort*)dest;
        uint destAlpha = pixel[3];
        // An empty destination takes the source unchanged, and an opaque one is left as it is, so
        // only partial coverage needs the blend below.
        if (destAlpha == 0u)
        {
            pixel[0] = r;
            pixel[1] = g;
            pixel[2] = b;
            pixel[3] = a;
        }
        else if (destAlpha != 65535u)
        {
            // The transparency is applied only in the partial case; empty destinations take the
            // source's own alpha.
            uint strength = (uint)(a * mixer->transparency) / 65535u;
            if (strength != 0u)
            {
                // Here the destination keeps its full alpha weight and the source fills only the
                // uncovered part, the reverse of MixOverlay.
                ulong destWeight = destAlpha * 65535u;
                ulong srcFull = strength * 65535u;
                ulong overlap = strength * destAlpha;
                ulong divisor;
                // The alpha formula matches MixOverlay's with the layers swapped; a full-strength
                // source makes the result opaque with the divisor 65535 * 65535.
                if (strength != 65535u)
                {
                    divisor = srcFull - overlap + destWeight;
                    pixel[3] = (ushort)(divisor / 65535ul);
                }
                else
                {
                    // Example: destination alpha 32768 over an opaque source gives colour d *
                    // 32768 / 65535 + r * 32767 / 65535 and an opaque result.
                    divisor = 4294836225ul;
                    pixel[3] = 65535;
                }
                // The source weight is its strength minus the part already covered by the
                // destination.
                ulong srcWeight = srcFull - overlap;
                pixel[0] = (ushort)((pixel[0] * destWeight + r * srcWeight) / divisor);
                pixel[1] = (ushort)((pixel[1] * destWeight + g * srcWeight) / divisor);
                pixel[2] = (ushort)((b * srcWeight + pixel[2] * destWeight) / divisor);
            }
        }
    }

    /// <summary>
    /// Adds the source colour to the destination, weighting each by its alpha and clamping at
    /// 65535; the result's alpha is the larger of the two.
    /// </summary>
    internal static unsafe void MixAdd(PixelMixerAdd* mixer, RawLayerPixel* dest, ushort r, ushort g, ushort b, ushort a)
    {
        // Strength is the source alpha scaled by the transparency, held in 64 bits for the
        // weighted sums below.
        ulong strength = (uint)(a * mixer->transparency) / 65535u;
        if (strength != 0ul)
        {
            ushort* pixel = (ushort*)dest;
            ulong destAlpha = pixel[3];
            // An empty destination simply takes the source pixel, alpha included.
            if (destAlpha == 0ul)
            {
                pixel[0] = r;
                pixel[1] = g;
                pixel[2] = b;
                pixel[3] = a;
            }
            else if (strength == destAlpha)
            {
                // Equal alphas add the channels directly: 40000 + 40000 is clamped to 65535.
                uint red = (uint)pixel[0] + r;
                pixel[0] = (ushort)(red < 65535u ? red : 65535u);
                uint green = (uint)pixel[1] + g;
                pixel[1] = (ushort)(green < 65535u ? green : 65535u);
                uint blue = (uint)pixel[2] + b;
                pixel[2] = (ushort)(blue < 65535u ? blue : 65535u);
                pixel[3] = (ushort)strength;
            }
            else
            {
                // Unequal alphas weight each side by its own alpha and divide by the larger:
                // opaque red 40000 plus red 40000 at strength 32768 gives 40000 * 98303 / 65535 =
                // 60000.
                ulong alpha = strength > destAlpha ? strength : destAlpha;
                ulong red = (pixel[0] * destAlpha + r * strength) / alpha;
                pixel[0] = (ushort)(red < 65535ul ? red : 65535ul);
                ulong green = (pixel[1] * destAlpha + g * strength) / alpha;
                pixel[1] = (ushort)(green < 65535ul ? green : 65535ul);
                ulong blue = (pixel[2] * destAlpha + b * strength) / alpha;
                pixel[2] = (ushort)(blue < 65535ul ? blue : 65535ul);
                pixel[3] = (ushort)alpha;
            }
        }
    }

    /// <summary>
    /// Subtracts the source colour from the destination, weighting each by its alpha and flooring
    /// at 0; signed 64-bit sums let the difference go negative before the floor.
    /// </summary>
    internal static unsafe void MixSubtract(PixelMixerSubtract* mixer, RawLayerPixel* dest, ushort r, ushort g, ushort b, ushort a)
    {
        long strength = (uint)(a * mixer->transparency) / 65535u;
        if (strength != 0L)
        {
            ushort* pixel = (ushort*)dest;
            long destAlpha = pixel[3];
            // An empty destination becomes black with the source's strength as alpha, as if
            // subtracted from nothing.
            if (destAlpha == 0L)
            {
                pixel[0] = 0;
                pixel[1] = 0;
                pixel[2] = 0;
                pixel[3] = (ushort)strength;
            }
            else if (strength == destAlpha)
            {
                // Equal alphas subtract channels directly, floored at 0: 30000 - 40000 gives 0.
                int red = pixel[0] - r;
                pixel[0] = (ushort)(red <= 0 ? 0 : red);
                int green = pixel[1] - g;
                pixel[1] = (ushort)(green <= 0 ? 0 : green);
                int blue = pixel[2] - b;
                pixel[2] = (ushort)(blue <= 0 ? 0 : blue);
                pixel[3] = (ushort)strength;
            }
            else
            {
                // Unequal alphas divide by the larger: opaque red 40000 minus red 40000 at
                // strength 32768 gives 40000 * 32767 / 65535 = 19999.
                long alpha = strength > destAlpha ? strength : destAlpha;
                long red = (pixel[0] * destAlpha - r * strength) / alpha;
                pixel[0] = (ushort)(red > 0L ? red : 0L);
                long green = (pixel[1] * destAlpha - g * strength) / alpha;
                pixel[1] = (ushort)(green > 0L ? green : 0L);
                long blue = (pixel[2] * destAlpha - b * strength) / alpha;
                pixel[2] = (ushort)(blue > 0L ? blue : 0L);
                pixel[3] = (ushort)alpha;
            }
        }
    }

    /// <summary>
    /// Mixes all four channels toward the source by the transparency alone; the source's alpha is
    /// copied like a colour, not used as a weight.
    /// </summary>
    internal static unsafe void MixReplace(PixelMixerReplace* mixer, RawLayerPixel* dest, ushort r, ushort g, ushort b, ushort a)
    {
        ushort* pixel = (ushort*)dest;
        // At transparency 65535 the pixel is overwritten outright, alpha included, so even a fully
        // transparent source replaces what was there.
        uint strength = (uint)mixer->transparency;
        if (strength == 65535u)
        {
            pixel[0] = r;
            pixel[1] = g;
            pixel[2] = b;
            pixel[3] = a;
        }
        else if (strength != 0u)
        {
            // A partial transparency blends linearly: 32768 mixes destination and source almost
            // evenly in every channel.
            uint inverse = 65535u - strength;
            pixel[0] = (ushort)((pixel[0] * inverse + r * strength) / 65535u);
            pixel[1] = (ushort)((g * strength + pixel[1] * inverse) / 65535u);
            pixel[2] = (ushort)((pixel[2] * inverse + b * strength) / 65535u);
            pixel[3] = (ushort)((pixel[3] * inverse + a * strength) / 65535u);
        }
    }

    /// <summary>
    /// Uses the source red as a new alpha for the destination, mixed with the current alpha by the
    /// transparency, and only ever lowers alpha; colour channels stay as they are.
    /// </summary>
    internal static unsafe void MixReplaceAlphaWithRed(PixelMixerReplaceAWithR* mixer, RawLayerPixel* dest, ushort r, ushort g, ushort b, ushort a)
    {
        uint strength = (uint)mixer->transparency;
        if (strength != 0u)
        {
            ushort* pixel = (ushort*)dest;
            uint alpha;
            // At full transparency the red value becomes the alpha candidate directly.
            if (strength == 65535u)
            {
                alpha = r;
            }
            else
            {
                // Otherwise the candidate mixes the current alpha with red: current 65535, red 0
                // and transparency 32768 give 32767.
                alpha = (pixel[3] * (65535u - strength) + r * strength) / 65535u;
            }
            // Alpha only goes down: a red of 20000 over alpha 65535 sets 20000, but over alpha
            // 10000 changes nothing.
            if (alpha < pixel[3])
            {
                pixel[3] = (ushort)alpha;
            }
        }
    }

    /// <summary>
    /// The same as MixReplaceAlphaWithRed with green as the alpha source: the candidate can only
    /// lower the current alpha.
    /// </summary>
    internal static unsafe void MixReplaceAlphaWithGreen(PixelMixerReplaceAWithG* mixer, RawLayerPixel* dest, ushort r, ushort g, ushort b, ushort a)
    {
        uint strength = (uint)mixer->transparency;
        if (strength != 0u)
        {
            ushort* pixel = (ushort*)dest;
            uint alpha;
            if (strength == 65535u)
            {
                alpha = g;
            }
            else
            {
                alpha = (pixel[3] * (65535u - strength) + g * strength) / 65535u;
            }
            if (alpha < pixel[3])
            {
                pixel[3] = (ushort)alpha;
            }
        }
    }

    /// <summary>
    /// The same as MixReplaceAlphaWithRed with blue as the alpha source.
    /// </summary>
    internal static unsafe void MixReplaceAlphaWithBlue(PixelMixerReplaceAWithB* mixer, RawLayerPixel* dest, ushort r, ushort g, ushort b, ushort a)
    {
        uint strength = (uint)mixer->transparency;
        if (strength != 0u)
        {
            ushort* pixel = (ushort*)dest;
            uint alpha;
            if (strength == 65535u)
            {
                alpha = b;
            }
            else
            {
                alpha = (pixel[3] * (65535u - strength) + b * strength) / 65535u;
            }
            if (alpha < pixel[3])
            {
                pixel[3] = (ushort)alpha;
            }
        }
    }

    /// <summary>
    /// The same as MixReplaceAlphaWithRed using the source's own alpha, so it can only make the
    /// destination more transparent.
    /// </summary>
    internal static unsafe void MixReplaceAlphaWithAlpha(PixelMixerReplaceAWithA* mixer, RawLayerPixel* dest, ushort r, ushort g, ushort b, ushort a)
    {
        uint strength = (uint)mixer->transparency;
        if (strength != 0u)
        {
            ushort* pixel = (ushort*)dest;
            uint alpha;
            if (strength == 65535u)
            {
                alpha = a;
            }
            else
            {
                alpha = (pixel[3] * (65535u - strength) + a * strength) / 65535u;
            }
            if (alpha < pixel[3])
            {
                pixel[3] = (ushort)alpha;
            }
        }
    }

    /// <summary>
    /// Sets up a replace target over a layer buffer of width x height pixels, with the incoming
    /// image's top-left at (offsetx, offsety) and transparency full; the cursor is set later by
    /// ReplaceBegin.
    /// </summary>
    internal static unsafe ReplaceTarget* ReplaceTargetInit(ReplaceTarget* result, uint width, uint height, RawLayerPixel* data, uint offsetx, uint offsety)
    {
        // Full transparency (65535) means MixReplace overwrites pixels outright until the caller
        // changes it.
        result->transparency = 65535;
        result->width = (int)width;
        result->height = (int)height;
        result->data = data;
        // Offsets arrive as uint and are stored as int, so the cursor arithmetic in Begin and
        // NextLine is signed.
        result->destx = (int)offsetx;
        result->desty = (int)offsety;
        return result;
    }

    /// <summary>
    /// Fills the scale-base fields through a cast, so the struct must begin with the
    /// PixelSourceScaleBase layout, then links the target it will draw into.
    /// </summary>
    internal static unsafe ReplaceScaleSource* ReplaceScaleSourceInit(ReplaceScaleSource* result, ReplaceTarget* target, uint srcwidth, uint srcheight, RawLayerPixel* srcdata, float viewx, float viewy, float viewwidth, float viewheight, float scalewidth, float scaleheight)
    {
        // The view window and step are converted to fixed point here, as ScaleBaseInit describes.
        ScaleBaseInit((PixelSourceScaleBase*)result, srcwidth, srcheight, srcdata, viewx, viewy, viewwidth, viewheight, scalewidth, scaleheight);
        result->target = target;
        return result;
    }

    /// <summary>
    /// The red variant of ReplaceTargetInit: same fields, full transparency, for targets that write
    /// red into alpha.
    /// </summary>
    internal static unsafe ReplaceRedTarget* ReplaceRedTargetInit(ReplaceRedTarget* result, uint width, uint height, RawLayerPixel* data, uint offsetx, uint offsety)
    {
        result->transparency = 65535;
        result->width = (int)width;
        result->height = (int)height;
        result->data = data;
        result->destx = (int)offsetx;
        result->desty = (int)offsety;
        return result;
    }

    /// <summary>
    /// Same as ReplaceScaleSourceInit, for a target that turns source red into alpha.
    /// </summary>
    internal static unsafe ReplaceRedScaleSource* ReplaceRedScaleSourceInit(ReplaceRedScaleSource* result, ReplaceRedTarget* target, uint srcwidth, uint srcheight, RawLayerPixel* srcdata, float viewx, float viewy, float viewwidth, float viewheight, float scalewidth, float scaleheight)
    {
        ScaleBaseInit((PixelSourceScaleBase*)result, srcwidth, srcheight, srcdata, viewx, viewy, viewwidth, viewheight, scalewidth, scaleheight);
        result->target = target;
        return result;
    }

    /// <summary>
    /// The green variant of ReplaceTargetInit.
    /// </summary>
    internal static unsafe ReplaceGreenTarget* ReplaceGreenTargetInit(ReplaceGreenTarget* result, uint width, uint height, RawLayerPixel* data, uint offsetx, uint offsety)
    {
        result->transparency = 65535;
        result->width = (int)width;
        result->height = (int)height;
        result->data = data;
        result->destx = (int)offsetx;
        result->desty = (int)offsety;
        return result;
    }

    /// <summary>
    /// Same as ReplaceScaleSourceInit, for the green-to-alpha target.
    /// </summary>
    internal static unsafe ReplaceGreenScaleSource* ReplaceGreenScaleSourceInit(ReplaceGreenScaleSource* result, ReplaceGreenTarget* target, uint srcwidth, uint srcheight, RawLayerPixel* srcdata, float viewx, float viewy, float viewwidth, float viewheight, float scalewidth, float scaleheight)
    {
        ScaleBaseInit((PixelSourceScaleBase*)result, srcwidth, srcheight, srcdata, viewx, viewy, viewwidth, viewheight, scalewidth, scaleheight);
        result->target = target;
        return result;
    }

    /// <summary>
    /// The blue variant of ReplaceTargetInit.
    /// </summary>
    internal static unsafe ReplaceBlueTarget* ReplaceBlueTargetInit(ReplaceBlueTarget* result, uint width, uint height, RawLayerPixel* data, uint offsetx, uint offsety)
    {
        result->transparency = 65535;
        result->width = (int)width;
        result->height = (int)height;
        result->data = data;
        result->destx = (int)offsetx;
        result->desty = (int)offsety;
        return result;
    }

    /// <summary>
    /// Same as ReplaceScaleSourceInit, for the blue-to-alpha target.
    /// </summary>
    internal static unsafe ReplaceBlueScaleSource* ReplaceBlueScaleSourceInit(ReplaceBlueScaleSource* result, ReplaceBlueTarget* target, uint srcwidth, uint srcheight, RawLayerPixel* srcdata, float viewx, float viewy, float viewwidth, float viewheight, float scalewidth, float scaleheight)
    {
        ScaleBaseInit((PixelSourceScaleBase*)result, srcwidth, srcheight, srcdata, viewx, viewy, viewwidth, viewheight, scalewidth, scaleheight);
        result->target = target;
        return result;
    }

    /// <summary>
    /// The alpha variant of ReplaceTargetInit, for targets that lower alpha to the source's alpha.
    /// </summary>
    internal static unsafe ReplaceAlphaTarget* ReplaceAlphaTargetInit(ReplaceAlphaTarget* result, uint width, uint height, RawLayerPixel* data, uint offsetx, uint offsety)
    {
        result->transparency = 65535;
        result->width = (int)width;
        result->height = (int)height;
        result->data = data;
        result->destx = (int)offsetx;
        result->desty = (int)offsety;
        return result;
    }

    /// <summary>
    /// Same as ReplaceScaleSourceInit, for the alpha-to-alpha target.
    /// </summary>
    internal static unsafe ReplaceAlphaScaleSource* ReplaceAlphaScaleSourceInit(ReplaceAlphaScaleSource* result, ReplaceAlphaTarget* target, uint srcwidth, uint srcheight, RawLayerPixel* srcdata, float viewx, float viewy, float viewwidth, float viewheight, float scalewidth, float scaleheight)
    {
        ScaleBaseInit((PixelSourceScaleBase*)result, srcwidth, srcheight, srcdata, viewx, viewy, viewwidth, viewheight, scalewidth, scaleheight);
        result->target = target;
        return result;
    }

    /// <summary>
    /// Puts the overlay cursor at (destx, desty) in the layer; this must run before any
    /// OverlayWrite or OverlaySkip.
    /// </summary>
    internal static unsafe void OverlayBegin(OverlayTarget* target, uint totalwidth, uint totalheight)
    {
        target->offsetx = target->destx;
        target->offsety = target->desty;
        // The pixel pointer may point outside the layer when the offsets are negative;
        // OverlayWrite reads it only after checking the coordinates.
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// Advances the cursor one pixel per call, inside the layer or not, so it stays in step with
    /// the source row; only pixels within width x height go to MixOverlay.
    /// </summary>
    internal static unsafe void OverlayWrite(OverlayTarget* target, ushort r, ushort g, ushort b, ushort a)
    {
        RawLayerPixel* dest = target->pixeloffset;
        // Pointer and x move before the check, so clipped pixels still use up their place.
        target->pixeloffset = dest + 1;
        int x = target->offsetx;
        target->offsetx = x + 1;
        int y = target->offsety;
        // The row test uses offsety, which only OverlayNextLine changes.
        if (x >= 0 && x < target->width && y >= 0 && y < target->height)
        {
            MixOverlay((PixelMixerOverlay*)target, dest, r, g, b, a);
        }
    }

    /// <summary>
    /// Skips n pixels by writing fully transparent ones; their strength is 0, so MixOverlay leaves
    /// the layer unchanged and only the cursor moves.
    /// </summary>
    internal static unsafe void OverlaySkip(OverlayTarget* target, uint n)
    {
        for (uint count = n; count > 0u; count--)
        {
            // Each skipped pixel goes through the same clipping as a real write.
            OverlayWrite(target, 0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Returns x to destx, moves down a row and recomputes the pointer from the buffer start, so
    /// clipping or skipping on the previous row leaves no drift.
    /// </summary>
    internal static unsafe void OverlayNextLine(OverlayTarget* target)
    {
        target->offsetx = target->destx;
        target->offsety = target->offsety + 1;
        // The pointer is rebuilt from the row and column, not advanced from where the last write
        // stopped.
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// The underlay version of OverlayBegin: the cursor starts at (destx, desty).
    /// </summary>
    internal static unsafe void UnderlayBegin(UnderlayTarget* target, uint totalwidth, uint totalheight)
    {
        target->offsetx = target->destx;
        target->offsety = target->desty;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// Same stepping and clipping as OverlayWrite, mixing through MixUnderlay.
    /// </summary>
    internal static unsafe void UnderlayWrite(UnderlayTarget* target, ushort r, ushort g, ushort b, ushort a)
    {
        RawLayerPixel* dest = target->pixeloffset;
        target->pixeloffset = dest + 1;
        int x = target->offsetx;
        target->offsetx = x + 1;
        int y = target->offsety;
        // Only pixels inside the layer are mixed; the cursor has already moved either way.
        if (x >= 0 && x < target->width && y >= 0 && y < target->height)
        {
            MixUnderlay((PixelMixerUnderlay*)target, dest, r, g, b, a);
        }
    }

    /// <summary>
    /// Skipped pixels go through MixUnderlay as transparent black: a fully transparent layer pixel
    /// has its colour zeroed, and any other pixel is unchanged because the strength is 0.
    /// </summary>
    internal static unsafe void UnderlaySkip(UnderlayTarget* target, uint n)
    {
        for (uint count = n; count > 0u; count--)
        {
            UnderlayWrite(target, 0, 0, 0, 0);
        }
    }

    internal static unsafe void UnderlayNextLine(UnderlayTarget* target)
    {
        target->offsetx = target->destx;
        target->offsety = target->offsety + 1;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// The add version of OverlayBegin: the cursor starts at (destx, desty).
    /// </summary>
    internal static unsafe void AddBegin(AddTarget* target, uint totalwidth, uint totalheight)
    {
        target->offsetx = target->destx;
        target->offsety = target->desty;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// Same stepping and clipping as OverlayWrite, mixing through MixAdd.
    /// </summary>
    internal static unsafe void AddWrite(AddTarget* target, ushort r, ushort g, ushort b, ushort a)
    {
        RawLayerPixel* dest = target->pixeloffset;
        target->pixeloffset = dest + 1;
        int x = target->offsetx;
        target->offsetx = x + 1;
        int y = target->offsety;
        if (x >= 0 && x < target->width && y >= 0 && y < target->height)
        {
            MixAdd((PixelMixerAdd*)target, dest, r, g, b, a);
        }
    }

    /// <summary>
    /// A transparent pixel has strength 0 in MixAdd, so skipping only moves the cursor.
    /// </summary>
    internal static unsafe void AddSkip(AddTarget* target, uint n)
    {
        for (uint count = n; count > 0u; count--)
        {
            AddWrite(target, 0, 0, 0, 0);
        }
    }

    internal static unsafe void AddNextLine(AddTarget* target)
    {
        target->offsetx = target->destx;
        target->offsety = target->offsety + 1;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// The subtract version of OverlayBegin: the cursor starts at (destx, desty).
    /// </summary>
    internal static unsafe void SubtractBegin(SubtractTarget* target, uint totalwidth, uint totalheight)
    {
        target->offsetx = target->destx;
        target->offsety = target->desty;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// Same stepping and clipping as OverlayWrite, mixing through MixSubtract.
    /// </summary>
    internal static unsafe void SubtractWrite(SubtractTarget* target, ushort r, ushort g, ushort b, ushort a)
    {
        RawLayerPixel* dest = target->pixeloffset;
        target->pixeloffset = dest + 1;
        int x = target->offsetx;
        target->offsetx = x + 1;
        int y = target->offsety;
        if (x >= 0 && x < target->width && y >= 0 && y < target->height)
        {
            MixSubtract((PixelMixerSubtract*)target, dest, r, g, b, a);
        }
    }

    /// <summary>
    /// A transparent pixel has strength 0 in MixSubtract, so skipping only moves the cursor.
    /// </summary>
    internal static unsafe void SubtractSkip(SubtractTarget* target, uint n)
    {
        for (uint count = n; count > 0u; count--)
        {
            SubtractWrite(target, 0, 0, 0, 0);
        }
    }

    internal static unsafe void SubtractNextLine(SubtractTarget* target)
    {
        target->offsetx = target->destx;
        target->offsety = target->offsety + 1;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// The replace version of OverlayBegin: the cursor starts at (destx, desty).
    /// </summary>
    internal static unsafe void ReplaceBegin(ReplaceTarget* target, uint totalwidth, uint totalheight)
    {
        target->offsetx = target->destx;
        target->offsety = target->desty;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// Same stepping and clipping as OverlayWrite, mixing through MixReplace.
    /// </summary>
    internal static unsafe void ReplaceWrite(ReplaceTarget* target, ushort r, ushort g, ushort b, ushort a)
    {
        RawLayerPixel* dest = target->pixeloffset;
        target->pixeloffset = dest + 1;
        int x = target->offsetx;
        target->offsetx = x + 1;
        int y = target->offsety;
        if (x >= 0 && x < target->width && y >= 0 && y < target->height)
        {
            MixReplace((PixelMixerReplace*)target, dest, r, g, b, a);
        }
    }

    /// <summary>
    /// MixReplace ignores the source alpha, so skipped pixels fade toward transparent black by the
    /// transparency; at 65535 they are cleared outright.
    /// </summary>
    internal static unsafe void ReplaceSkip(ReplaceTarget* target, uint n)
    {
        for (uint count = n; count > 0u; count--)
        {
            ReplaceWrite(target, 0, 0, 0, 0);
        }
    }

    internal static unsafe void ReplaceNextLine(ReplaceTarget* target)
    {
        target->offsetx = target->destx;
        target->offsety = target->offsety + 1;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// The cursor for red-to-alpha targets starts at (destx, desty), as in OverlayBegin.
    /// </summary>
    internal static unsafe void ReplaceRedBegin(ReplaceRedTarget* target, uint totalwidth, uint totalheight)
    {
        target->offsetx = target->destx;
        target->offsety = target->desty;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// Same stepping and clipping as OverlayWrite, mixing through MixReplaceAlphaWithRed.
    /// </summary>
    internal static unsafe void ReplaceRedWrite(ReplaceRedTarget* target, ushort r, ushort g, ushort b, ushort a)
    {
        RawLayerPixel* dest = target->pixeloffset;
        target->pixeloffset = dest + 1;
        int x = target->offsetx;
        target->offsetx = x + 1;
        int y = target->offsety;
        if (x >= 0 && x < target->width && y >= 0 && y < target->height)
        {
            MixReplaceAlphaWithRed((PixelMixerReplaceAWithR*)target, dest, r, g, b, a);
        }
    }

    /// <summary>
    /// A skipped pixel offers red 0 as the alpha, so it lowers the layer's alpha by the
    /// transparency; at 65535 the pixel becomes fully transparent.
    /// </summary>
    internal static unsafe void ReplaceRedSkip(ReplaceRedTarget* target, uint n)
    {
        for (uint count = n; count > 0u; count--)
        {
            ReplaceRedWrite(target, 0, 0, 0, 0);
        }
    }

    internal static unsafe void ReplaceRedNextLine(ReplaceRedTarget* target)
    {
        target->offsetx = target->destx;
        target->offsety = target->offsety + 1;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// The cursor for green-to-alpha targets starts at (destx, desty).
    /// </summary>
    internal static unsafe void ReplaceGreenBegin(ReplaceGreenTarget* target, uint totalwidth, uint totalheight)
    {
        target->offsetx = target->destx;
        target->offsety = target->desty;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// Same stepping and clipping as OverlayWrite, mixing through MixReplaceAlphaWithGreen.
    /// </summary>
    internal static unsafe void ReplaceGreenWrite(ReplaceGreenTarget* target, ushort r, ushort g, ushort b, ushort a)
    {
        RawLayerPixel* dest = target->pixeloffset;
        target->pixeloffset = dest + 1;
        int x = target->offsetx;
        target->offsetx = x + 1;
        int y = target->offsety;
        if (x >= 0 && x < target->width && y >= 0 && y < target->height)
        {
            MixReplaceAlphaWithGreen((PixelMixerReplaceAWithG*)target, dest, r, g, b, a);
        }
    }

    /// <summary>
    /// As with the red target, skipped pixels offer 0 and so lower the layer's alpha.
    /// </summary>
    internal static unsafe void ReplaceGreenSkip(ReplaceGreenTarget* target, uint n)
    {
        for (uint count = n; count > 0u; count--)
        {
            ReplaceGreenWrite(target, 0, 0, 0, 0);
        }
    }

    internal static unsafe void ReplaceGreenNextLine(ReplaceGreenTarget* target)
    {
        target->offsetx = target->destx;
        target->offsety = target->offsety + 1;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// The cursor for blue-to-alpha targets starts at (destx, desty).
    /// </summary>
    internal static unsafe void ReplaceBlueBegin(ReplaceBlueTarget* target, uint totalwidth, uint totalheight)
    {
        target->offsetx = target->destx;
        target->offsety = target->desty;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// Same stepping and clipping as OverlayWrite, mixing through MixReplaceAlphaWithBlue.
    /// </summary>
    internal static unsafe void ReplaceBlueWrite(ReplaceBlueTarget* target, ushort r, ushort g, ushort b, ushort a)
    {
        RawLayerPixel* dest = target->pixeloffset;
        target->pixeloffset = dest + 1;
        int x = target->offsetx;
        target->offsetx = x + 1;
        int y = target->offsety;
        if (x >= 0 && x < target->width && y >= 0 && y < target->height)
        {
            MixReplaceAlphaWithBlue((PixelMixerReplaceAWithB*)target, dest, r, g, b, a);
        }
    }

    /// <summary>
    /// Skipped pixels offer blue 0, lowering the layer's alpha by the transparency.
    /// </summary>
    internal static unsafe void ReplaceBlueSkip(ReplaceBlueTarget* target, uint n)
    {
        for (uint count = n; count > 0u; count--)
        {
            ReplaceBlueWrite(target, 0, 0, 0, 0);
        }
    }

    internal static unsafe void ReplaceBlueNextLine(ReplaceBlueTarget* target)
    {
        target->offsetx = target->destx;
        target->offsety = target->offsety + 1;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// The cursor for alpha-to-alpha targets starts at (destx, desty).
    /// </summary>
    internal static unsafe void ReplaceAlphaBegin(ReplaceAlphaTarget* target, uint totalwidth, uint totalheight)
    {
        target->offsetx = target->destx;
        target->offsety = target->desty;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// Same stepping and clipping as OverlayWrite, mixing through MixReplaceAlphaWithAlpha.
    /// </summary>
    internal static unsafe void ReplaceAlphaWrite(ReplaceAlphaTarget* target, ushort r, ushort g, ushort b, ushort a)
    {
        RawLayerPixel* dest = target->pixeloffset;
        target->pixeloffset = dest + 1;
        int x = target->offsetx;
        target->offsetx = x + 1;
        int y = target->offsety;
        if (x >= 0 && x < target->width && y >= 0 && y < target->height)
        {
            MixReplaceAlphaWithAlpha((PixelMixerReplaceAWithA*)target, dest, r, g, b, a);
        }
    }

    /// <summary>
    /// Skipped pixels offer alpha 0, lowering the layer's alpha by the transparency.
    /// </summary>
    internal static unsafe void ReplaceAlphaSkip(ReplaceAlphaTarget* target, uint n)
    {
        for (uint count = n; count > 0u; count--)
        {
            ReplaceAlphaWrite(target, 0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Same row advance as OverlayNextLine for the alpha-to-alpha target.
    /// </summary>
    internal static unsafe void ReplaceAlphaNextLine(ReplaceAlphaTarget* target)
    {
        target->offsetx = target->destx;
        target->offsety = target->offsety + 1;
        target->pixeloffset = target->data + (target->width * target->offsety + target->offsetx);
    }

    /// <summary>
    /// Copies the scaler's source and fixed-point view fields into an overlay scale job and links
    /// the overlay target.
    /// </summary>
    internal static unsafe OverlayScaleJob* OverlayScaleInit(OverlayScaleJob* job, OverlayTarget* target, PixelSourceScaleBase* scaler)
    {
        job->srcwidth = scaler->srcwidth;
        job->srcheight = scaler->srcheight;
        job->srcdata = scaler->srcdata;
        job->viewx1 = scaler->viewx1;
        job->viewy1 = scaler->viewy1;
        job->viewx2 = scaler->viewx2;
        job->viewy2 = scaler->viewy2;
        job->viewincx = scaler->viewincx;
        job->viewincy = scaler->viewincy;
        job->target = target;
        return job;
    }

    /// <summary>
    /// Scales the view window with nearest-neighbour sampling onto a layer through the overlay
    /// cursor, starting at the target's (destx, desty); positions outside the source become skips.
    /// </summary>
    internal static unsafe void OverlayScaleRender(OverlayScaleJob* job)
    {
        OverlayTarget* target = job->target;
        int srcWidth = job->srcwidth;
        int srcHeight = job->srcheight;
        RawLayerPixel* data = job->srcdata;
        int x1 = job->viewx1;
        int y1 = job->viewy1;
        int x2 = job->viewx2;
        int y2 = job->viewy2;
        int incX = job->viewincx;
        int incY = job->viewincy;
        // columns is the output width, used to skip a whole row at once when it falls outside the
        // source.
        int columns = (x2 + (incX - x1) - 1) / incX;
        // The size arguments to Begin are not read by it; the cursor position comes from the
        // target's own offsets.
        OverlayBegin(target, 0u, 0u);
        for (int y = y1; y < y2; y = incY + y)
        {
            int row = y >> 12;
            if (row >= 0 && row < srcHeight)
            {
                int rowOffset = row * srcWidth;
                for (int x = x1; x < x2; x = incX + x)
                {
                    int column = x >> 12;
                    if (column >= 0 && column < srcWidth)
                    {
                        ushort* pixel = (ushort*)(data + (column + rowOffset));
                        OverlayWrite(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    }
                    else
                    {
                        OverlaySkip(target, 1u);
                    }
                }
            }
            else
            {
                // Skipping a full row keeps the cursor aligned before NextLine resets it.
                OverlaySkip(target, (uint)columns);
            }
            OverlayNextLine(target);
        }
    }

    /// <summary>
    /// Copies the scaler's fields into an underlay scale job and links the underlay target.
    /// </summary>
    internal static unsafe UnderlayScaleJob* UnderlayScaleInit(UnderlayScaleJob* job, UnderlayTarget* target, PixelSourceScaleBase* scaler)
    {
        job->srcwidth = scaler->srcwidth;
        job->srcheight = scaler->srcheight;
        job->srcdata = scaler->srcdata;
        job->viewx1 = scaler->viewx1;
        job->viewy1 = scaler->viewy1;
        job->viewx2 = scaler->viewx2;
        job->viewy2 = scaler->viewy2;
        job->viewincx = scaler->viewincx;
        job->viewincy = scaler->viewincy;
        job->target = target;
        return job;
    }

    /// <summary>
    /// Same loop as OverlayScaleRender, writing through the underlay cursor, so source pixels only
    /// show where the layer is not opaque.
    /// </summary>
    internal static unsafe void UnderlayScaleRender(UnderlayScaleJob* job)
    {
        UnderlayTarget* target = job->target;
        int srcWidth = job->srcwidth;
        int srcHeight = job->srcheight;
        RawLayerPixel* data = job->srcdata;
        int x1 = job->viewx1;
        int y1 = job->viewy1;
        int x2 = job->viewx2;
        int y2 = job->viewy2;
        int incX = job->viewincx;
        int incY = job->viewincy;
        int columns = (x2 + (incX - x1) - 1) / incX;
        // Begin must run before the loop so the cursor starts at the target's offsets.
        UnderlayBegin(target, 0u, 0u);
        for (int y = y1; y < y2; y = incY + y)
        {
            int row = y >> 12;
            if (row >= 0 && row < srcHeight)
            {
                int rowOffset = row * srcWidth;
                for (int x = x1; x < x2; x = incX + x)
                {
                    int column = x >> 12;
                    if (column >= 0 && column < srcWidth)
                    {
                        ushort* pixel = (ushort*)(data + (column + rowOffset));
                        UnderlayWrite(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    }
                    else
                    {
                        UnderlaySkip(target, 1u);
                    }
                }
            }
            else
            {
                // Skipped rows pass transparent black to MixUnderlay, which zeroes the colour of
                // any fully transparent layer pixels they cross.
                UnderlaySkip(target, (uint)columns);
            }
            UnderlayNextLine(target);
        }
    }

    /// <summary>
    /// Copies the scaler's fields into an add scale job and links the add target.
    /// </summary>
    internal static unsafe AddScaleJob* AddScaleInit(AddScaleJob* job, AddTarget* target, PixelSourceScaleBase* scaler)
    {
        job->srcwidth = scaler->srcwidth;
        job->srcheight = scaler->srcheight;
        job->srcdata = scaler->srcdata;
        job->viewx1 = scaler->viewx1;
        job->viewy1 = scaler->viewy1;
        job->viewx2 = scaler->viewx2;
        job->viewy2 = scaler->viewy2;
        job->viewincx = scaler->viewincx;
        job->viewincy = scaler->viewincy;
        job->target = target;
        return job;
    }

    /// <summary>
    /// Same loop as OverlayScaleRender, adding the scaled source into the layer through MixAdd;
    /// positions outside the source leave the layer unchanged.
    /// </summary>
    internal static unsafe void AddScaleRender(AddScaleJob* job)
    {
        AddTarget* target = job->target;
        int srcWidth = job->srcwidth;
        int srcHeight = job->srcheight;
        RawLayerPixel* data = job->srcdata;
        int x1 = job->viewx1;
        int y1 = job->viewy1;
        int x2 = job->viewx2;
        int y2 = job->viewy2;
        int incX = job->viewincx;
        int incY = job->viewincy;
        int columns = (x2 + (incX - x1) - 1) / incX;
        AddBegin(target, 0u, 0u);
        for (int y = y1; y < y2; y = incY + y)
        {
            int row = y >> 12;
            if (row >= 0 && row < srcHeight)
            {
                int rowOffset = row * srcWidth;
                for (int x = x1; x < x2; x = incX + x)
                {
                    int column = x >> 12;
                    if (column >= 0 && column < srcWidth)
                    {
                        ushort* pixel = (ushort*)(data + (column + rowOffset));
                        AddWrite(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    }
                    else
                    {
                        AddSkip(target, 1u);
                    }
                }
            }
            else
            {
                AddSkip(target, (uint)columns);
            }
            AddNextLine(target);
        }
    }

    /// <summary>
    /// Copies the scaler's fields into a subtract scale job and links the subtract target.
    /// </summary>
    internal static unsafe SubtractScaleJob* SubtractScaleInit(SubtractScaleJob* job, SubtractTarget* target, PixelSourceScaleBase* scaler)
    {
        job->srcwidth = scaler->srcwidth;
        job->srcheight = scaler->srcheight;
        job->srcdata = scaler->srcdata;
        job->viewx1 = scaler->viewx1;
        job->viewy1 = scaler->viewy1;
        job->viewx2 = scaler->viewx2;
        job->viewy2 = scaler->viewy2;
        job->viewincx = scaler->viewincx;
        job->viewincy = scaler->viewincy;
        job->target = target;
        return job;
    }

    /// <summary>
    /// Same loop as OverlayScaleRender, subtracting the scaled source from the layer through
    /// MixSubtract; positions outside the source leave it unchanged.
    /// </summary>
    internal static unsafe void SubtractScaleRender(SubtractScaleJob* job)
    {
        SubtractTarget* target = job->target;
        int srcWidth = job->srcwidth;
        int srcHeight = job->srcheight;
        RawLayerPixel* data = job->srcdata;
        int x1 = job->viewx1;
        int y1 = job->viewy1;
        int x2 = job->viewx2;
        int y2 = job->viewy2;
        int incX = job->viewincx;
        int incY = job->viewincy;
        int columns = (x2 + (incX - x1) - 1) / incX;
        SubtractBegin(target, 0u, 0u);
        for (int y = y1; y < y2; y = incY + y)
        {
            int row = y >> 12;
            if (row >= 0 && row < srcHeight)
            {
                int rowOffset = row * srcWidth;
                for (int x = x1; x < x2; x = incX + x)
                {
                    int column = x >> 12;
                    if (column >= 0 && column < srcWidth)
                    {
                        ushort* pixel = (ushort*)(data + (column + rowOffset));
                        SubtractWrite(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    }
                    else
                    {
                        SubtractSkip(target, 1u);
                    }
                }
            }
            else
            {
                SubtractSkip(target, (uint)columns);
            }
            SubtractNextLine(target);
        }
    }

    /// <summary>
    /// Copies the scaler's fields into a replace scale job and links the replace target.
    /// </summary>
    internal static unsafe ReplaceScaleJob* ReplaceScaleInit(ReplaceScaleJob* job, ReplaceTarget* target, PixelSourceScaleBase* scaler)
    {
        job->srcwidth = scaler->srcwidth;
        job->srcheight = scaler->srcheight;
        job->srcdata = scaler->srcdata;
        job->viewx1 = scaler->viewx1;
        job->viewy1 = scaler->viewy1;
        job->viewx2 = scaler->viewx2;
        job->viewy2 = scaler->viewy2;
        job->viewincx = scaler->viewincx;
        job->viewincy = scaler->viewincy;
        job->target = target;
        return job;
    }

    /// <summary>
    /// Same loop as OverlayScaleRender through MixReplace; since skips write transparent black
    /// there, positions outside the source clear or fade the layer pixels they cover.
    /// </summary>
    internal static unsafe void ReplaceScaleRender(ReplaceScaleJob* job)
    {
        ReplaceTarget* target = job->target;
        int srcWidth = job->srcwidth;
        int srcHeight = job->srcheight;
        RawLayerPixel* data = job->srcdata;
        int x1 = job->viewx1;
        int y1 = job->viewy1;
        int x2 = job->viewx2;
        int y2 = job->viewy2;
        int incX = job->viewincx;
        int incY = job->viewincy;
        int columns = (x2 + (incX - x1) - 1) / incX;
        ReplaceBegin(target, 0u, 0u);
        for (int y = y1; y < y2; y = incY + y)
        {
            int row = y >> 12;
            if (row >= 0 && row < srcHeight)
            {
                int rowOffset = row * srcWidth;
                for (int x = x1; x < x2; x = incX + x)
                {
                    int column = x >> 12;
                    if (column >= 0 && column < srcWidth)
                    {
                        ushort* pixel = (ushort*)(data + (column + rowOffset));
                        ReplaceWrite(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    }
                    else
                    {
                        // A single column outside the source clears that pixel when the
                        // transparency is full.
                        ReplaceSkip(target, 1u);
                    }
                }
            }
            else
            {
                // A whole row outside the source is cleared across the output width.
                ReplaceSkip(target, (uint)columns);
            }
            ReplaceNextLine(target);
        }
    }

    /// <summary>
    /// Copies the scaler's fields into a red-to-alpha scale job and links its target.
    /// </summary>
    internal static unsafe ReplaceRedScaleJob* ReplaceRedScaleInit(ReplaceRedScaleJob* job, ReplaceRedTarget* target, PixelSourceScaleBase* scaler)
    {
        job->srcwidth = scaler->srcwidth;
        job->srcheight = scaler->srcheight;
        job->srcdata = scaler->srcdata;
        job->viewx1 = scaler->viewx1;
        job->viewy1 = scaler->viewy1;
        job->viewx2 = scaler->viewx2;
        job->viewy2 = scaler->viewy2;
        job->viewincx = scaler->viewincx;
        job->viewincy = scaler->viewincy;
        job->target = target;
        return job;
    }

    /// <summary>
    /// Same loop as OverlayScaleRender, lowering the layer's alpha to the scaled source's red;
    /// positions outside the source count as red 0 and make pixels transparent.
    /// </summary>
    internal static unsafe void ReplaceRedScaleRender(ReplaceRedScaleJob* job)
    {
        ReplaceRedTarget* target = job->target;
        int srcWidth = job->srcwidth;
        int srcHeight = job->srcheight;
        RawLayerPixel* data = job->srcdata;
        int x1 = job->viewx1;
        int y1 = job->viewy1;
        int x2 = job->viewx2;
        int y2 = job->viewy2;
        int incX = job->viewincx;
        int incY = job->viewincy;
        int columns = (x2 + (incX - x1) - 1) / incX;
        ReplaceRedBegin(target, 0u, 0u);
        for (int y = y1; y < y2; y = incY + y)
        {
            int row = y >> 12;
            if (row >= 0 && row < srcHeight)
            {
                int rowOffset = row * srcWidth;
                for (int x = x1; x < x2; x = incX + x)
                {
                    int column = x >> 12;
                    if (column >= 0 && column < srcWidth)
                    {
                        ushort* pixel = (ushort*)(data + (column + rowOffset));
                        ReplaceRedWrite(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    }
                    else
                    {
                        ReplaceRedSkip(target, 1u);
                    }
                }
            }
            else
            {
                // Rows outside the source lower the alpha across the output width, as skips offer
                // 0.
                ReplaceRedSkip(target, (uint)columns);
            }
            ReplaceRedNextLine(target);
        }
    }

    /// <summary>
    /// Copies the scaler's fields into a green-to-alpha scale job and links its target.
    /// </summary>
    internal static unsafe ReplaceGreenScaleJob* ReplaceGreenScaleInit(ReplaceGreenScaleJob* job, ReplaceGreenTarget* target, PixelSourceScaleBase* scaler)
    {
        job->srcwidth = scaler->srcwidth;
        job->srcheight = scaler->srcheight;
        job->srcdata = scaler->srcdata;
        job->viewx1 = scaler->viewx1;
        job->viewy1 = scaler->viewy1;
        job->viewx2 = scaler->viewx2;
        job->viewy2 = scaler->viewy2;
        job->viewincx = scaler->viewincx;
        job->viewincy = scaler->viewincy;
        job->target = target;
        return job;
    }

    /// <summary>
    /// Same loop as ReplaceRedScaleRender, taking green as the alpha source.
    /// </summary>
    internal static unsafe void ReplaceGreenScaleRender(ReplaceGreenScaleJob* job)
    {
        ReplaceGreenTarget* target = job->target;
        int srcWidth = job->srcwidth;
        int srcHeight = job->srcheight;
        RawLayerPixel* data = job->srcdata;
        int x1 = job->viewx1;
        int y1 = job->viewy1;
        int x2 = job->viewx2;
        int y2 = job->viewy2;
        int incX = job->viewincx;
        int incY = job->viewincy;
        int columns = (x2 + (incX - x1) - 1) / incX;
        ReplaceGreenBegin(target, 0u, 0u);
        for (int y = y1; y < y2; y = incY + y)
        {
            int row = y >> 12;
            if (row >= 0 && row < srcHeight)
            {
                int rowOffset = row * srcWidth;
                for (int x = x1; x < x2; x = incX + x)
                {
                    int column = x >> 12;
                    if (column >= 0 && column < srcWidth)
                    {
                        ushort* pixel = (ushort*)(data + (column + rowOffset));
                        ReplaceGreenWrite(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    }
                    else
                    {
                        ReplaceGreenSkip(target, 1u);
                    }
                }
            }
            else
            {
                ReplaceGreenSkip(target, (uint)columns);
            }
            ReplaceGreenNextLine(target);
        }
    }

    /// <summary>
    /// Copies the scaler's fields into a blue-to-alpha scale job and links its target.
    /// </summary>
    internal static unsafe ReplaceBlueScaleJob* ReplaceBlueScaleInit(ReplaceBlueScaleJob* job, ReplaceBlueTarget* target, PixelSourceScaleBase* scaler)
    {
        job->srcwidth = scaler->srcwidth;
        job->srcheight = scaler->srcheight;
        job->srcdata = scaler->srcdata;
        job->viewx1 = scaler->viewx1;
        job->viewy1 = scaler->viewy1;
        job->viewx2 = scaler->viewx2;
        job->viewy2 = scaler->viewy2;
        job->viewincx = scaler->viewincx;
        job->viewincy = scaler->viewincy;
        job->target = target;
        return job;
    }

    /// <summary>
    /// Same loop as ReplaceRedScaleRender, taking blue as the alpha source.
    /// </summary>
    internal static unsafe void ReplaceBlueScaleRender(ReplaceBlueScaleJob* job)
    {
        ReplaceBlueTarget* target = job->target;
        int srcWidth = job->srcwidth;
        int srcHeight = job->srcheight;
        RawLayerPixel* data = job->srcdata;
        int x1 = job->viewx1;
        int y1 = job->viewy1;
        int x2 = job->viewx2;
        int y2 = job->viewy2;
        int incX = job->viewincx;
        int incY = job->viewincy;
        int columns = (x2 + (incX - x1) - 1) / incX;
        ReplaceBlueBegin(target, 0u, 0u);
        for (int y = y1; y < y2; y = incY + y)
        {
            int row = y >> 12;
            if (row >= 0 && row < srcHeight)
            {
                int rowOffset = row * srcWidth;
                for (int x = x1; x < x2; x = incX + x)
                {
                    int column = x >> 12;
                    if (column >= 0 && column < srcWidth)
                    {
                        ushort* pixel = (ushort*)(data + (column + rowOffset));
                        ReplaceBlueWrite(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    }
                    else
                    {
                        ReplaceBlueSkip(target, 1u);
                    }
                }
            }
            else
            {
                ReplaceBlueSkip(target, (uint)columns);
            }
            ReplaceBlueNextLine(target);
        }
    }

    /// <summary>
    /// Copies the scaler's fields into an alpha-to-alpha scale job and links its target.
    /// </summary>
    internal static unsafe ReplaceAlphaScaleJob* ReplaceAlphaScaleInit(ReplaceAlphaScaleJob* job, ReplaceAlphaTarget* target, PixelSourceScaleBase* scaler)
    {
        job->srcwidth = scaler->srcwidth;
        job->srcheight = scaler->srcheight;
        job->srcdata = scaler->srcdata;
        job->viewx1 = scaler->viewx1;
        job->viewy1 = scaler->viewy1;
        job->viewx2 = scaler->viewx2;
        job->viewy2 = scaler->viewy2;
        job->viewincx = scaler->viewincx;
        job->viewincy = scaler->viewincy;
        job->target = target;
        return job;
    }

    /// <summary>
    /// Same loop as ReplaceRedScaleRender, taking the source alpha as the alpha source.
    /// </summary>
    internal static unsafe void ReplaceAlphaScaleRender(ReplaceAlphaScaleJob* job)
    {
        ReplaceAlphaTarget* target = job->target;
        int srcWidth = job->srcwidth;
        int srcHeight = job->srcheight;
        RawLayerPixel* data = job->srcdata;
        int x1 = job->viewx1;
        int y1 = job->viewy1;
        int x2 = job->viewx2;
        int y2 = job->viewy2;
        int incX = job->viewincx;
        int incY = job->viewincy;
        int columns = (x2 + (incX - x1) - 1) / incX;
        ReplaceAlphaBegin(target, 0u, 0u);
        for (int y = y1; y < y2; y = incY + y)
        {
            int row = y >> 12;
            if (row >= 0 && row < srcHeight)
            {
                int rowOffset = row * srcWidth;
                for (int x = x1; x < x2; x = incX + x)
                {
                    int column = x >> 12;
                    if (column >= 0 && column < srcWidth)
                    {
                        ushort* pixel = (ushort*)(data + (column + rowOffset));
                        ReplaceAlphaWrite(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    }
                    else
                    {
                        ReplaceAlphaSkip(target, 1u);
                    }
                }
            }
            else
            {
                ReplaceAlphaSkip(target, (uint)columns);
            }
            ReplaceAlphaNextLine(target);
        }
    }

    /// <summary>
    /// Builds a newwidth x newheight canvas centred on the source: a larger canvas fills its border
    /// with job-&gt;fill, a smaller one crops evenly from the middle, and a zero or negative size
    /// leaves a 0x0 target.
    /// </summary>
    internal static unsafe void RawCenterResize(RawCenterResizeJob* job)
    {
        PixelTargetRaw* target = job->target;
        int width = job->width;
        int height = job->height;
        RawLayerPixel* data = job->source;
        int newWidth = job->newwidth;
        int newHeight = job->newheight;
        // Both new sizes must be at least 1; otherwise the target is emptied below.
        if (newWidth >= 1 && newHeight >= 1)
        {
            RawTargetResize(target, (uint)newWidth, (uint)newHeight);
            // Offsets are half the size difference, truncated toward zero: 100 wide to 80 starts
            // at column 10, 100 to 120 starts at -10, giving 10 fill columns on each side.
            int row = (height - newHeight) / 2;
            // An odd difference puts the extra pixel on the right: 100 to 121 starts at -21 / 2 =
            // -10, leaving 10 fill columns on the left and 11 on the right.
            int firstColumn = (width - newWidth) / 2;
            int rowOffset = row * width;
            for (int line = 0; line < newHeight; line++)
            {
                int column = firstColumn;
                for (int count = 0; count < newWidth; count++)
                {
                    RawLayerPixel* source;
                    if (row >= 0 && row < height && column >= 0 && column < width)
                    {
                        source = data + (rowOffset + column);
                    }
                    else
                    {
                        // Positions outside the source read the job's fill pixel, so the border
                        // takes that single colour and alpha.
                        source = &job->fill;
                    }
                    ushort* pixel = (ushort*)source;
                    RawTargetWritePixel(target, pixel[0], pixel[1], pixel[2], pixel[3]);
                    column = column + 1;
                }
                row = row + 1;
                // rowOffset follows row even while row is negative or past the end; it is only
                // used once the bounds check passes.
                rowOffset = width + rowOffset;
            }
        }
        else
        {
            // A target with no area still gets a valid one-byte buffer.
            RawTargetResize(target, 0u, 0u);
        }
    }

    /// <summary>
    /// Snaps the point (*x, *y) to the nearest of four lines through the origin, with slopes r,
    /// 1/r, -r and -1/r, by projecting onto each and keeping the projection with the smallest
    /// squared distance.
    /// </summary>
    internal static unsafe void SnapToAxis(float r, float* x, float* y)
    {
        float pointX = *x;
        float pointY = *y;

        // The foot of the perpendicular onto y = m*x lies at x = (x + m*y) / (m*m + 1): for r 1
        // and point (3, 1) that gives (2, 2) at squared distance 2.
        float onSlopeX = (pointY * r + pointX) / (r * r + 1f);
        float onSlopeY = onSlopeX * r;
        float slopeDx = pointX - onSlopeX;
        float slopeDy = pointY - onSlopeY;
        float slopeDistance = slopeDy * slopeDy + slopeDx * slopeDx;

        // The 1/r line is the steep partner of the first: for r 0.5 it has slope 2.
        float inverse = 1f / r;
        float onInverseX = (inverse * pointY + pointX) / (inverse * inverse + 1f);
        float onInverseY = inverse * onInverseX;
        float inverseDx = pointX - onInverseX;
        float inverseDy = pointY - onInverseY;
        float inverseDistance = inverseDy * inverseDy + inverseDx * inverseDx;

        // The mirrored line with slope -r: for r 1 and point (3, 1) the foot is (1, -1) at squared
        // distance 8, so the slope-r line wins.
        float negative = -r;
        float onNegativeX = (negative * pointY + pointX) / (negative * negative + 1f);
        float onNegativeY = negative * onNegativeX;
        float negativeDx = pointX - onNegativeX;
        float negativeDy = pointY - onNegativeY;
        float negativeDistance = negativeDy * negativeDy + negativeDx * negativeDx;

        // The mirrored steep line with slope -1/r completes the four candidates.
        float negativeInverse = -1f / r;
        float onNegativeInverseX = (negativeInverse * pointY + pointX) / (negativeInverse * negativeInverse + 1f);
        float onNegativeInverseY = negativeInverse * onNegativeInverseX;
        float negativeInverseDx = pointX - onNegativeInverseX;
        float negativeInverseDy = pointY - onNegativeInverseY;
        float negativeInverseDistance = negativeInverseDy * negativeInverseDy + negativeInverseDx * negativeInverseDx;

        // Comparisons are strict, so on a tie the later candidate in this order is kept.
        if (slopeDistance < inverseDistance && slopeDistance < negativeDistance && slopeDistance < negativeInverseDistance)
        {
            *x = onSlopeX;
            *y = onSlopeY;
        }
        else if (inverseDistance < negativeDistance && inverseDistance < negativeInverseDistance)
        {
            *x = onInverseX;
            *y = onInverseY;
        }
        else if (negativeDistance < negativeInverseDistance)
        {
            *x = onNegativeX;
            *y = onNegativeY;
        }
        else
        {
            *x = onNegativeInverseX;
            *y = onNegativeInverseY;
        }
    }

    /// <summary>
    /// Multiplies the red, green and blue channels by the drawer's three factors, eased toward 1 by
    /// pressure below 1; zero or negative pressure leaves the pixel alone, and alpha is never
    /// changed.
    /// </summary>
    internal static unsafe void RecolorDrawerDraw(RecolorDrawer* drawer, RawLayerPixel* dest, float pressure)
    {
        if (!(pressure <= 0f))
        {
            // The drawer's first three floats are the red, green and blue factors, read by
            // position.
            float* factor = (float*)drawer;
            float red = factor[0];
            float green = factor[1];
            float blue = factor[2];
            // Partial pressure moves each factor toward 1: factor 2 at pressure 0.5 becomes 1.5;
            // pressure 1 or above uses the factors unchanged.
            if (pressure < 1f)
            {
                red = (red - 1f) * pressure + 1f;
                green = (green - 1f) * pressure + 1f;
                blue = (blue - 1f) * pressure + 1f;
            }
            ushort* pixel = (ushort*)dest;
            float value = pixel[0] * red;
            int result;
            // Each product is rounded and clamped: 40000 times 1.5 gives 60000, while 50000 times
            // 1.5 gives 75000 and is pinned to 65535.
            if (value <= 0.5f)
            {
                result = 0;
            }
            else if (value >= 65534.5f)
            {
                result = 65535;
            }
            else
            {
                // Values strictly inside the range round half up by adding 0.5 before the
                // truncating cast.
                result = (int)(double)(value + 0.5f);
            }
            pixel[0] = (ushort)result;
            value = pixel[1] * green;
            if (value <= 0.5f)
            {
                result = 0;
            }
            else if (value >= 65534.5f)
            {
                result = 65535;
            }
            else
            {
                result = (int)(double)(value + 0.5f);
            }
            pixel[1] = (ushort)result;
            value = pixel[2] * blue;
            if (value <= 0.5f)
            {
                result = 0;
            }
            else if (value >= 65534.5f)
            {
                result = 65535;
            }
            else
            {
                result = (int)(double)(value + 0.5f);
            }
            pixel[2] = (ushort)result;
        }
    }
}
