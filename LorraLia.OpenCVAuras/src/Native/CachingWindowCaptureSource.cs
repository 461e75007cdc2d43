/*
 * Shares recently captured window frames between callers. Capture keys the cache by window handle,
 * capture source and region. A cached holder younger than ImageTimeToLive that can still be rented
 * is returned as is; otherwise the source captures anew, and the bitmap becomes an 8-bit BGR image
 * that replaces the entry. The cache holds one reference to each holder, and every returned holder
 * carries one more for the caller, who releases it by disposing it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using PoeShared.Scaffolding;

namespace LorraLia.OpenCVAuras.Native
{
    internal sealed class CachingWindowCaptureSource : DisposableReactiveObject, ICachingWindowCaptureSource
    {
        /// <summary>
        /// One entry per key, holding the capture and the UTC time it was stored. Entries are
        /// overwritten on recapture, and nothing here removes them.
        /// </summary>
        private readonly ConcurrentDictionary<CaptureKey, (CaptureInfo Info, DateTime CapturedAt)> captureCache = new();

        /// <summary>Frames taken within one refresh of a 60 Hz screen are shared.</summary>
        public CachingWindowCaptureSource()
        {
            // The d suffix makes this a double division, about 16.7 ms; integer 1/60 would be 0
            // and no cached frame would ever count as fresh.
            ImageTimeToLive = TimeSpan.FromSeconds(1 / 60d);
        }

        public TimeSpan ImageTimeToLive { get; }

        public IImageHolder Capture(IWindowCaptureSource captureSource, IntPtr hWnd, Rectangle region)
        {
            var key = new CaptureKey(hWnd, captureSource, region);
            // The concurrent dictionary alone does not make check, capture and replace one step;
            // without the lock two callers could both miss, both capture and overwrite each
            // other's entry.
            lock (captureCache)
            {
                // A hit needs all three conditions. TryRent fails once the holder's count has
                // reached zero, and the call then falls through to a fresh capture. The rent taken
                // here is the caller's reference.
                if (captureCache.TryGetValue(key, out var cached) &&
                    DateTime.UtcNow - cached.CapturedAt < ImageTimeToLive &&
                    cached.Info.Holder.TryRent())
                {
                    return cached.Info.Holder;
                }

                var sw = Stopwatch.StartNew();
                using var bitmap = captureSource.Capture(hWnd, region);
                var holder = new ImageHolder(bitmap.ToImage<Bgr, byte>());
                sw.Stop();

                var info = new CaptureInfo(holder, bitmap.Size, sw.ElapsedMilliseconds);
                if (captureCache.TryGetValue(key, out var previous))
                {
                    // Drops only the cache's reference; callers still holding the old frame keep
                    // it until they dispose it.
                    previous.Info.Dispose();
                }
                captureCache[key] = (info, DateTime.UtcNow);

                // The new holder starts at count 1 for the cache; this rent raises it to 2 for the
                // caller.
                holder.TryRent();
                return holder;
            }
        }

        private readonly struct CaptureKey : IEquatable<CaptureKey>
        {
            private readonly IntPtr hWnd;
            private readonly IWindowCaptureSource captureSource;
            private readonly Rectangle region;

            public IntPtr WindowHandle => hWnd;
            
            public IWindowCaptureSource CaptureSource => captureSource;
            
            public Rectangle Region => region;

            public CaptureKey(IntPtr windowHandle, IWindowCaptureSource captureSource, Rectangle region)
            {
                this.hWnd = windowHandle;
                this.captureSource = captureSource;
                this.region = region;
            }

            /// <summary>
            /// A region shifted by one pixel or a different capture source gives a separate entry.
            /// </summary>
            public bool Equals(CaptureKey other)
            {
                return hWnd.Equals(other.hWnd) && Equals(captureSource, other.captureSource) && region.Equals(other.region);
            }

            public override bool Equals(object obj)
            {
                return obj is CaptureKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    var hashCode = hWnd.GetHashCode();
                    hashCode = (hashCode * 397) ^ (captureSource != null ? captureSource.GetHashCode() : 0);
                    hashCode = (hashCode * 397) ^ region.GetHashCode();
                    return hashCode;
                }
            }

            public override string ToString()
            {
                return $"{nameof(WindowHandle)}: {WindowHandle}, {nameof(CaptureSource)}: {CaptureSource}, {nameof(Region)}: {Region}";
            }
        }
        
        private sealed class CaptureInfo : IDisposable
        {
            public CaptureInfo(ImageHolder holder, Size size, long elapsedMilliseconds)
            {
                Holder = holder;
                Size = size;
                ElapsedMilliseconds = elapsedMilliseconds;
            }

            public ImageHolder Holder { get; }

            public Size Size { get; }

            public long ElapsedMilliseconds { get; }

            public override string ToString()
            {
                return $"Captured {Size} in {ElapsedMilliseconds} ms";
            }

            public void Dispose()
            {
                Holder?.Dispose();
            }
        }
    }
}
