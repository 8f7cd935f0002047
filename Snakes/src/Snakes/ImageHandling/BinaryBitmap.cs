/*
 * Wraps a 1-bit-per-pixel GDI+ bitmap for direct bit access and 3x3 binary morphology. Lock pins
 * the pixel buffer with LockBits and caches its address in pixels. CheckBit, SetBit, ResetBit,
 * ToggleBit, the border methods, Clear and CalcBoundingBox all work through that locked buffer, so
 * they are valid only between Lock and Unlock. Pixels are addressed as bits, most significant bit
 * first, in rows of internalWidthBits bits. Erode_Ones and Dilate_Ones build their result in a
 * second BinaryBitmap, one byte at a time with three helpers per byte, and then take over its
 * bitmap in place of their own.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Snakes.ImageHandling
{

    public unsafe partial class BinaryBitmap : IDisposable
    {
        /// <summary>
        /// Owned image: Dispose releases it, and each morphology pass disposes it and replaces it
        /// with the result bitmap.
        /// </summary>
        private Bitmap bitmap = null;

        /// <summary>
        /// Starts as the full image and is overwritten by CalcBoundingBox.
        /// </summary>
        private Rectangle foreGroundRectangle;

        /// <summary>
        /// Result of the last LockBits call. It is null until the first Lock and is still held
        /// after Unlock.
        /// </summary>
        private BitmapData binaryBitmapData = null;

        /// <summary>
        /// Row length in bits, which is the width rounded up to a multiple of 32, matching the
        /// 4-byte-aligned row of a 1bpp image. It has to equal Stride * 8 for y to land on the
        /// right row.
        /// </summary>
        private int internalWidthBits = 0;

        /// <summary>
        /// Scan0 of the locked buffer, cached by Lock and cleared by Unlock. The bit methods
        /// dereference it with no checks.
        /// </summary>
        private byte* pixels = null;



        public Bitmap Bmp
        {
            get
            {
                return bitmap;
            }
        }

        /// <summary>
        /// Reads the last lock result, so it needs a prior Lock; Stride below is the same.
        /// </summary>
        public byte* Data
        {
            get
            {
                return (byte*)binaryBitmapData.Scan0;
            }
        }

        public int Stride
        {
            get
            {
                return binaryBitmapData.Stride;
            }
        }

        public System.ValueType ForeGroundRectangle { get { return foreGroundRectangle; } }

        public BinaryBitmap(int width, int height)
        {
            this.bitmap = new Bitmap(width, height, PixelFormat.Format1bppIndexed);

            this.foreGroundRectangle = Rectangle.FromLTRB(0, 0, width, height);
            // By precedence this is (width + 31) & -32, which clears the low five bits. Width 100
            // gives 131 & -32 = 128 bits, which is 16 bytes per row.
            this.internalWidthBits = width + 31 & -32;



        }

        private void DisposeBitmap()
        {
            if (bitmap != null)
                bitmap.Dispose();
        }

        /// <summary>
        /// Locks the whole image read-write in its own 1bpp format and caches the buffer address
        /// for the bit methods.
        /// </summary>
        public void Lock()
        {
            binaryBitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);

            this.pixels = Data;
        }
        public void Unlock()
        {
            bitmap.UnlockBits(binaryBitmapData);

            this.pixels = null;
        }

        private void DetermineBytePositionAndMask(int x, int y, byte** bytePtr, byte* mask)
        {

            int bitPosition = internalWidthBits * y + x;


            *bytePtr = pixels + (bitPosition >> 3);


            *mask = (byte)(1 << 7 - (bitPosition & 7));





        }


        /// <summary>
        /// The bit methods below apply coordinates as given, with no range test; this is the range
        /// they assume.
        /// </summary>
        public bool IsPositionValid(int x, int y)
        {
            return x >= 0 && x < bitmap.Width && y >= 0 && y < bitmap.Height;
        }

        /// <summary>
        /// The bit index is y * internalWidthBits + x. The byte is index &gt;&gt; 3, and the mask
        /// is 1 &lt;&lt; (7 - (index &amp; 7)), so pixel 0 is the top bit. For x=10, y=1 and
        /// 128-bit rows, the index is 138, the byte is 17 and the mask is 1 &lt;&lt; 5 = 0x20.
        /// </summary>
        public bool CheckBit(int x, int y)
        {
            int bitPosition = internalWidthBits * y + x;

            byte* bytePtr = pixels + (bitPosition >> 3);

            int mask = 1 << 7 - (bitPosition & 7);

            return ((*bytePtr & mask) != 0);
        }

        /// <summary>
        /// Same addressing as CheckBit. ORing the mask in leaves the byte's other seven pixels
        /// unchanged.
        /// </summary>
        public void SetBit(int x, int y)
        {
            int bitPosition = internalWidthBits * y + x;

            byte* bytePtr = pixels + (bitPosition >> 3);

            int mask = 1 << 7 - (bitPosition & 7);

            *bytePtr = (byte)(mask | *bytePtr);


        }

        /// <summary>
        /// Clears the pixel by ANDing the byte with the inverted mask.
        /// </summary>
        public void ResetBit(int x, int y)
        {
            int bitPosition = internalWidthBits * y + x;

            byte* bytePtr = pixels + (bitPosition >> 3);


            *bytePtr = (byte)(~(1 << 7 - (bitPosition & 7)) & *bytePtr);


        }

        /// <summary>
        /// Flips the pixel with XOR, so a second call restores it.
        /// </summary>
        public void ToggleBit(int x, int y)
        {
            int bitPosition = internalWidthBits * y + x;

            byte* bytePtr = pixels + (bitPosition >> 3);


            int mask = 1 << 7 - (bitPosition & 7);


            *bytePtr = (byte)(mask ^ *bytePtr);


        }

        /// <summary>
        /// Sets the one-pixel frame: the left and right columns, then the top and bottom rows. Each
        /// corner is set twice, with no further effect.
        /// </summary>
        public void SetBorderBits()
        {
            int width = bitmap.Width;

            int height = bitmap.Height;



            for (int y = 0; y < height; y++)
            {
                SetBit(0, y);
                SetBit(width - 1, y);
            }
            for (int x = 0; x < width; x++)
            {
                SetBit(x, 0);
                SetBit(x, height - 1);
            }
        }

        /// <summary>
        /// Clears the same frame that SetBorderBits sets.
        /// </summary>
        public void ResetBorderBits()
        {
            int width = bitmap.Width;

            int height = bitmap.Height;


            for (int y = 0; y < height; y++)
            {
                ResetBit(0, y);
                ResetBit(width - 1, y);
            }
            for (int x = 0; x < width; x++)
            {
                ResetBit(x, 0);
                ResetBit(x, height - 1);
            }
        }

        /// <summary>
        /// Finds the set area in byte columns, not pixels: x runs over every byte of the stride,
        /// padding included, so one unit stands for eight pixels. The bounds are widened by one on
        /// each side and clamped to 0..stride and 0..height. For a single nonzero byte at x=3, y=5
        /// in a large image, the maxima become 4 and 6, which gives left 2, top 4, right 5 and
        /// bottom 7.
        /// </summary>
        public void CalcBoundingBox()
        {
            int height = bitmap.Height;

            int stride = binaryBitmapData.Stride;

            int minX, minY, maxX, maxY;

            // Any nonzero byte replaces these start values. If no byte is set, they remain, and
            // the result has left stride-1, top height-1, right 2 and bottom 2, each unless
            // clamped.
            minX = stride;

            minY = height;

            maxX = maxY = 0;

            {
                byte* row = pixels;

                for (int y = 0; y < height; y++)
                {

                    for (int x = 0; x < stride; x++)
                    {
                        if (row[x] != 0)
                        {
                            minX = Math.Min(x, minX);
                            maxX = Math.Max(x, maxX);
                            maxY = Math.Max(y, maxY);
                            minY = Math.Min(y, minY);
                        }
                    }
                    row+=stride;
                }
            }
            // These increments make the maxima exclusive edges; the +1 below then adds the margin.
            maxX++;
            maxY++;

            int bottom = maxY + 1;
            if (bottom >= height)
            {
                bottom = height;
            }
            int right = maxX + 1;
            if (right >= stride)
            {
                right = stride;
            }
            int top = minY - 1;
            if (top < 0)
            {
                top = 0;
            }
            int left = minX - 1;
            if (left < 0)
            {
                left = 0;
            }

            foreGroundRectangle = Rectangle.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// Sets every byte of the image data, Stride x Height, to value. The image must be locked.
        /// </summary>
        public void Clear(byte value)
        {
            byte* data = Data;
            int length = Stride * bitmap.Height;
            for (int i = 0; i < length; i++)
                data[i] = value;
        }

        /// <summary>
        /// Helper for the top or low bit of a byte. Im and Om point at the same byte in the input
        /// and output, and w is the stride, so [-w] and [w] reach the rows above and below.
        /// </summary>
        private delegate void Morph_Func_Border_Delegate(byte* Im, byte* Om, int w);
        /// <summary>
        /// Erosion with a 3x3 square: an output pixel is set only when it and all eight neighbours
        /// are set. The frame comes out cleared, because it is never evaluated.
        /// </summary>
        public void Erode_Ones()
        {
            Morph_Ones(this.Erode_Ones_First, Erode_Ones_Inner, this.Erode_Ones_Last);
        }

        /// <summary>
        /// Dilation with a 3x3 square: each set pixel sets its whole neighbourhood in the result,
        /// which can reach the frame rows and columns.
        /// </summary>
        public void Dilate_Ones()
        {
            Morph_Ones(this.Dilate_Ones_First, Dilate_Ones_Inner, this.Dilate_Ones_Last);
        }

        /// <summary>
        /// Each pass replaces the bitmap, so the erosion runs on the dilated image.
        /// </summary>
        public void Closing_Ones()
        {
            Dilate_Ones();
            Erode_Ones();
        }

        public void Opening_Ones()
        {
            Erode_Ones();
            Dilate_Ones();
        }

        /// <summary>
        /// Runs one pass over rows 1..h-2 and pixels 1..w-2, reading this image and writing into a
        /// cleared copy. Each byte is split into three parts. Its top bit goes to MorphFirst, which
        /// also reads the previous byte. Bits 1..6 go to MorphInner. Its low bit goes to MorphLast,
        /// which also reads the next byte. The pass locks and unlocks this image itself.
        /// </summary>
        private void Morph_Ones(Morph_Func_Border_Delegate MorphFirst, Morph_Func_Inner_Delegate MorphInner, Morph_Func_Border_Delegate MorphLast)
        {
            Lock();

            byte* Im;
            byte* Om;

            int w = bitmap.Width;

            int h = bitmap.Height;

            int stride = binaryBitmapData.Stride;

            int wdiv8 = w >> 3;
            // internalWidthBits is a multiple of 32, so this equals w mod 8. For w=100 and
            // internalWidthBits=128, (100-128)&7 = 4.
            int rdiv8 = (w - internalWidthBits) & 7;

            // The copy has the same size and format and so the same stride; the helpers use one
            // stride for both images.
            var bm = new BinaryBitmap(w, h);

            bm.Lock();

            bm.Clear(0);

            // Rows 0 and h-1 are not evaluated, so the helpers' reads one row up and one row down
            // stay inside the image.
            int y = 1;

            while (y < h - 1)
            {
                Im = Data + stride * y;
                Om = bm.Data + bm.binaryBitmapData.Stride * y;

                // Pixel 0 is skipped: the first byte starts at bit 1, and then its low bit goes to
                // MorphLast.
                MorphInner(Im, Om, stride, 1, 7);
                MorphLast(Im, Om, stride);
                // Together with the first and the closing byte, the loop covers wdiv8 bytes, the
                // whole bytes of the row; the switch below takes its remaining rdiv8 pixels.
                int width = wdiv8 - 1;
                while (width > 1)
                {
                    Im++;
                    Om++;
                    MorphFirst(Im, Om, stride);
                    MorphInner(Im, Om, stride, 1, 7);
                    MorphLast(Im, Om, stride);
                    width--;
                }

                Im++;
                Om++;
                MorphFirst(Im, Om, stride);
                MorphInner(Im, Om, stride, 1, 7);
                // The case picks how many of the rdiv8 trailing pixels to cover; pixel w-1 is left
                // out in every case. For w=20, wdiv8=2 and rdiv8=4. After byte 1's top bit and
                // bits 1..6 are done, the default case covers pixel 15, then pixel 16, then bits
                // 1..2 of byte 2, which are pixels 17 and 18.
                switch (rdiv8)
                {
                    case 0:
                        break;
                    case 1:
                        MorphLast(Im, Om, stride);
                        break;
                    case 2:
                        MorphLast(Im, Om, stride);
                        Im++;
                        Om++;
                        MorphFirst(Im, Om, stride);
                        break;
                    default:
                        MorphLast(Im, Om, stride);
                        Im++;
                        Om++;
                        MorphFirst(Im, Om, stride);
                        MorphInner(Im, Om, stride, 1, rdiv8 - 1);
                        break;
                }

                y++;

            }

            // The old bitmap is disposed and the copy's bitmap is adopted. binaryBitmapData still
            // describes the old lock until the next Lock.
            Unlock();
            bm.Unlock();
            if (bitmap != null)
                bitmap.Dispose();
            bitmap = bm.bitmap;

        }

        private delegate void Morph_Func_Inner_Delegate(byte* Im, byte* Om, int w, int start, int end);
        /// <summary>
        /// Top bit of the byte. It needs the left neighbours, which are the previous byte's low
        /// bit, and this byte's top two bits, all in three rows.
        /// </summary>
        private void Erode_Ones_First(byte* Im, byte* Om, int w)
        {
            var above = Im - w;

            if ((Im[w - 1] & above[-1] & Im[-1] & 0x1) != 0 && (Im[w] & above[0] & Im[0] & 0xC0) == 0xC0)
            {
                Om[0] |= 0x80;

            }

        }

        /// <summary>
        /// K ANDs the three rows, so a bit of K is set where its whole column is set. For bit i,
        /// 224 &gt;&gt; (i - 1) selects bits i-1..i+1 from the top. Index 3 gives 0x38 and output
        /// bit 128 &gt;&gt; 3 = 0x10. Only indexes 1..6 keep all three bits inside the byte.
        /// </summary>
        private void Erode_Ones_Inner(byte* Im, byte* Om, int w, int start, int end)
        {
            int index, mask;
            int K = Im[-w] & Im[w] & Im[0];
            for (index = start; index < end; index++)
            {
                mask = 224 >> (index - 1);

                if ((mask & K) == mask)
                {
                    Om[0] |= (byte)(128 >> index);
                }
            }
        }

        /// <summary>
        /// Low bit of the byte. It needs this byte's low two bits and the next byte's top bit, all
        /// in three rows.
        /// </summary>
        private void Erode_Ones_Last(byte* Im, byte* Om, int w)
        {
            var above = Im - w;

            if ((Im[w] & above[0] & Im[0] & 0x3) == 0x3)
            {
                if ((Im[w + 1] & above[1] & Im[1] & 0x80) != 0)
                {
                    Om[0] |= 0x1;
                }
            }
        }

        /// <summary>
        /// above is taken from Om, because the writes go to the output. A set top bit marks the
        /// previous byte's low bit and this byte's top two bits in three output rows.
        /// </summary>
        private void Dilate_Ones_First(byte* Im, byte* Om, int w)
        {
            var above = Om - w;

            if ((Im[0] & 0x80) != 0)
            {
                above[-1] |= 0x1;
                above[0] |= 0xC0;
                Om[-1] |= 0x1;
                Om[0] |= 0xC0;
                Om[w - 1] |= 0x1;
                Om[w] |= 0xC0;
            }
        }

        /// <summary>
        /// For each set bit i, the mask 224 &gt;&gt; (i - 1) covers bits i-1..i+1 and is ORed into
        /// the three output rows.
        /// </summary>
        private void Dilate_Ones_Inner(byte* Im, byte* Om, int w, int start, int end)
        {
            var above = Om - w;

            int index;
            for (index = start; index < end; index++)
            {
                byte K = (byte)(224 >> (index - 1));

                if ((128 >> index & Im[0])!= 0)
                {
                    above[0] |= K;
                    Om[0] |= K;
                    Om[w] |= K;
                }
            }
        }

        /// <summary>
        /// Mirror of Dilate_Ones_First for the low bit: it marks this byte's low two bits and the
        /// next byte's top bit in three rows.
        /// </summary>
        private void Dilate_Ones_Last(byte* Im, byte* Om, int w)
        {
            var above = Om - w;

            if ((Im[0] & 1) != 0)
            {
                above[0] |= 0x3;
                above[1] |= 0x80;
                Om[0] |= 0x3;
                Om[1] |= 0x80;
                Om[w] |= 0x3;
                Om[w + 1] |= 0x80;
            }
        }

        /// <summary>
        /// Only the bitmap is released, and only when called with true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeBitmap();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
