/*
 * Stand-in for the third-party DDS loader AlphaSubmarines.DDSLib. It reads DDS files whose pixels
 * are uncompressed (RGB with or without alpha, or luminance, 8 to 32 bits a pixel, described by
 * the bit masks of the header) into a texture of the file's size; compressed (FourCC) files are
 * refused with NotSupportedException. Only the top level of the image is read: mip levels the
 * file carries are skipped. The stand-in's TextureCube keeps its size only, so the six faces of a
 * cube map are read and checked but their pixels are not kept.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace AlphaSubmarines
{
    public static class DDSLib
    {
        const uint Magic = 0x20534444;          // "DDS "
        const uint FlagPitch = 0x8;
        const uint FlagMipMapCount = 0x20000;
        const uint PixelAlpha = 0x1;
        const uint PixelFourCC = 0x4;
        const uint PixelRgb = 0x40;
        const uint PixelLuminance = 0x20000;
        const uint Caps2CubeMap = 0x200;

        class Header
        {
            public uint Flags, Height, Width, Pitch, MipMapCount;
            public uint PixelFlags, BitCount, RMask, GMask, BMask, AMask, Caps2;
        }

        /// <summary>Reads the DDS image that starts p_offset bytes after the stream's position.</summary>
        public static void DDSFromStream(Stream p_stream, GraphicsDevice p_device, int p_offset, bool p_loadMipMaps, out Texture2D p_texture)
        {
            BinaryReader reader = new BinaryReader(p_stream);
            reader.ReadBytes(p_offset);
            Header header = ReadHeader(reader);

            p_texture = new Texture2D(p_device, (int)header.Width, (int)header.Height, false, SurfaceFormat.Color);
            p_texture.SetData(ReadImage(reader, header, header.Width, header.Height));
        }

        public static void DDSFromFile(string p_fileName, GraphicsDevice p_device, bool p_loadMipMaps, out TextureCube p_texture)
        {
            using (FileStream fs = new FileStream(p_fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BinaryReader reader = new BinaryReader(fs);
                Header header = ReadHeader(reader);
                if ((header.Caps2 & Caps2CubeMap) == 0)
                    throw new InvalidDataException(p_fileName + " holds no cube map.");

                int levels = (header.Flags & FlagMipMapCount) != 0 ? Math.Max(1, (int)header.MipMapCount) : 1;
                for (int face = 0; face < 6; face++)
                {
                    uint w = header.Width, h = header.Height;
                    for (int level = 0; level < levels; level++)
                    {
                        ReadImage(reader, header, w, h);
                        w = Math.Max(1, w / 2);
                        h = Math.Max(1, h / 2);
                    }
                }
                p_texture = new TextureCube(p_device, (int)header.Width, false, SurfaceFormat.Color);
            }
        }

        static Header ReadHeader(BinaryReader p_reader)
        {
            if (p_reader.ReadUInt32() != Magic)
                throw new InvalidDataException("Not a DDS file.");

            uint[] h = new uint[31];                // the 124-byte header
            for (int i = 0; i < h.Length; i++)
                h[i] = p_reader.ReadUInt32();

            Header header = new Header();
            header.Flags = h[1];
            header.Height = h[2];
            header.Width = h[3];
            header.Pitch = h[4];
            header.MipMapCount = h[6];
            header.PixelFlags = h[19];
            header.BitCount = h[21];
            header.RMask = h[22];
            header.GMask = h[23];
            header.BMask = h[24];
            header.AMask = h[25];
            header.Caps2 = h[27];

            if ((header.PixelFlags & PixelFourCC) != 0 || (header.PixelFlags & (PixelRgb | PixelLuminance)) == 0)
                throw new NotSupportedException("Only uncompressed DDS files are read.");
            if (header.BitCount < 8 || header.BitCount > 32 || header.BitCount % 8 != 0)
                throw new NotSupportedException("DDS pixels of " + header.BitCount + " bits are not read.");
            return header;
        }

        /// <summary>Reads one w by h image into pixels packed as XNA's Color (red in the low byte).</summary>
        static uint[] ReadImage(BinaryReader p_reader, Header p_header, uint p_width, uint p_height)
        {
            int bytesPerPixel = (int)p_header.BitCount / 8;
            int pitch = (int)p_width * bytesPerPixel;
            // The header's pitch is that of the top level; smaller levels are packed tight.
            if ((p_header.Flags & FlagPitch) != 0 && p_width == p_header.Width && p_header.Pitch > pitch)
                pitch = (int)p_header.Pitch;

            bool luminance = (p_header.PixelFlags & PixelLuminance) != 0;
            bool alpha = (p_header.PixelFlags & PixelAlpha) != 0;
            uint[] pixels = new uint[p_width * p_height];
            for (int y = 0; y < p_height; y++)
            {
                byte[] row = p_reader.ReadBytes(pitch);
                if (row.Length < pitch)
                    throw new EndOfStreamException("The DDS file ends inside its pixels.");
                for (int x = 0; x < p_width; x++)
                {
                    uint raw = 0;
                    for (int b = 0; b < bytesPerPixel; b++)
                        raw |= (uint)row[x * bytesPerPixel + b] << (8 * b);

                    uint r = Channel(raw, p_header.RMask);
                    uint g = luminance ? r : Channel(raw, p_header.GMask);
                    uint bl = luminance ? r : Channel(raw, p_header.BMask);
                    uint a = alpha ? Channel(raw, p_header.AMask) : 255;
                    pixels[y * p_width + x] = r | (g << 8) | (bl << 16) | (a << 24);
                }
            }
            return pixels;
        }

        /// <summary>The bits of the mask, scaled to 0..255.</summary>
        static uint Channel(uint p_raw, uint p_mask)
        {
            if (p_mask == 0)
                return 0;
            int shift = 0;
            while (((p_mask >> shift) & 1) == 0)
                shift++;
            ulong max = p_mask >> shift;
            return (uint)(((p_raw & p_mask) >> shift) * 255UL / max);
        }
    }
}
