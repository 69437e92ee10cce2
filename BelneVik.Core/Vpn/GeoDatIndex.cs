namespace BelneVik.Core.Vpn;

/// <summary>
/// Какие списки есть в xray-файлах гео-данных (<c>geosite.dat</c>, <c>geoip.dat</c>, ext-файлы).
/// Файл — protobuf-список записей, код списка — строковое поле 1 каждой записи.
/// </summary>
public static class GeoDatIndex
{
    /// <summary>
    /// Проба (файл, код) → есть ли в файле из <paramref name="dir"/> список с таким кодом
    /// (без учёта регистра). Каждый файл читается один раз; нет файла — нет списков.
    /// </summary>
    public static Func<string, string, bool> ProbeFor(string dir)
    {
        var cache = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        return (file, code) =>
        {
            lock (cache)
            {
                if (!cache.TryGetValue(file, out var codes))
                    cache[file] = codes = ReadCodes(Path.Combine(dir, file));
                return codes.Contains(code);
            }
        };
    }

    private static HashSet<string> ReadCodes(string path)
    {
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch { return codes; }

        try
        {
            var pos = 0;
            while (pos < data.Length)
            {
                var (field, wire) = Key(data, ref pos);
                if (field == 1 && wire == 2)
                {
                    var len = (int)Varint(data, ref pos);
                    var end = pos + len;
                    // Inside an entry: field 1 is the code; every other field is skipped.
                    while (pos < end)
                    {
                        var (f, w) = Key(data, ref pos);
                        if (f == 1 && w == 2)
                        {
                            var l = (int)Varint(data, ref pos);
                            codes.Add(System.Text.Encoding.UTF8.GetString(data, pos, l));
                            pos += l;
                        }
                        else Skip(data, ref pos, w);
                    }
                    pos = end;
                }
                else Skip(data, ref pos, wire);
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or InvalidDataException)
        {
            // A truncated file keeps the codes read before the damage.
        }
        return codes;
    }

    private static (int Field, int Wire) Key(byte[] d, ref int pos)
    {
        var k = Varint(d, ref pos);
        return ((int)(k >> 3), (int)(k & 7));
    }

    private static ulong Varint(byte[] d, ref int pos)
    {
        ulong value = 0;
        for (var shift = 0; shift < 64; shift += 7)
        {
            var b = d[pos++];
            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80) return value;
        }
        throw new InvalidDataException("varint too long");
    }

    private static void Skip(byte[] d, ref int pos, int wire)
    {
        switch (wire)
        {
            case 0: Varint(d, ref pos); break;
            case 1: pos += 8; break;
            case 2: var len = (int)Varint(d, ref pos); pos += len; break;
            case 5: pos += 4; break;
            default: throw new InvalidDataException($"wire type {wire}");
        }
    }
}
