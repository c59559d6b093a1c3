/*
 * Holds the per-severity tuning numbers as nineteen floats in one fixed positional order shared by
 * Set, Write and Read. ForSeverity fills an instance from presets. CopyFrom and Clear work through
 * the float-array form. Net serialises these values in the same index order via Write, so the
 * order also defines the wire layout.
 */
namespace SignalInterference
{
    /// <summary>
    /// How often the tampering happens, for each severity. One number per symptom kind,
    /// so the host can push its numbers down to the other installs.
    /// </summary>
    internal sealed class Rates
    {
        /// <summary>
        /// Must equal the number of fields and indices used by Write and Read. Net sizes its
        /// buffers from it and sends it as the rate count.
        /// </summary>
        public const int Count = 19;

        public float Hiss, DropRate, DropMin, DropMax;
        public float GarbRate, GarbMin, GarbMax;
        public float CrackMin, CrackMax, GhostMin, GhostMax;
        public float RadarMin, RadarMax;
        public float FreezeShare, CodeFail, TransCorrupt, TransLost;
        public float FlickMin, FlickMax;

        /// <summary>The fixed presets for a severity (1..3); any other value leaves everything at zero.</summary>
        public static Rates ForSeverity(int s)
        {
            var r = new Rates();
            // Severities other than 1 to 3 fall through, leaving the new instance all zeros.
            switch (s)
            {
                case 1: // Mild
                    r.Set(0.015f, 0.5f, 0.15f, 0.6f, 0.3f, 0.4f, 1f, 60f, 120f, 240f, 480f, 180f, 360f, 0f, 0.1f, 0.15f, 0f, 0f, 0f);
                    break;
                case 2: // Moderate
                    r.Set(0.030f, 1.2f, 0.20f, 0.8f, 0.8f, 0.5f, 1.5f, 30f, 90f, 120f, 300f, 90f, 240f, 0.3f, 0.2f, 0.3f, 0.1f, 180f, 360f);
                    break;
                case 3: // Severe
                    r.Set(0.050f, 2.5f, 0.30f, 1.2f, 1.5f, 0.8f, 2.0f, 15f, 60f, 60f, 180f, 40f, 120f, 0.5f, 0.3f, 0.45f, 0.2f, 60f, 180f);
                    break;
            }
            return r;
        }

        /// <summary>
        /// The parameter order matches the index order in Write, which Read depends on.
        /// </summary>
        private void Set(float hiss, float dr, float dmin, float dmax, float gr, float gmin, float gmax,
                        float cmin, float cmax, float ghmin, float ghmax, float rmin, float rmax,
                        float freeze, float code, float corrupt, float lost, float fmin, float fmax)
        {
            Hiss = hiss; DropRate = dr; DropMin = dmin; DropMax = dmax; GarbRate = gr; GarbMin = gmin; GarbMax = gmax;
            CrackMin = cmin; CrackMax = cmax; GhostMin = ghmin; GhostMax = ghmax; RadarMin = rmin; RadarMax = rmax;
            FreezeShare = freeze; CodeFail = code; TransCorrupt = corrupt; TransLost = lost; FlickMin = fmin; FlickMax = fmax;
        }

        /// <summary>
        /// The buffer needs at least Count elements, or indexing throws.
        /// </summary>
        public void Write(float[] buf)
        {
            buf[0] = Hiss; buf[1] = DropRate; buf[2] = DropMin; buf[3] = DropMax; buf[4] = GarbRate; buf[5] = GarbMin; buf[6] = GarbMax;
            buf[7] = CrackMin; buf[8] = CrackMax; buf[9] = GhostMin; buf[10] = GhostMax; buf[11] = RadarMin; buf[12] = RadarMax;
            buf[13] = FreezeShare; buf[14] = CodeFail; buf[15] = TransCorrupt; buf[16] = TransLost; buf[17] = FlickMin; buf[18] = FlickMax;
        }

        /// <summary>
        /// Each index maps back to the field Write took it from, so Write followed by Read
        /// round-trips every value.
        /// </summary>
        public void Read(float[] buf)
        {
            Set(buf[0], buf[1], buf[2], buf[3], buf[4], buf[5], buf[6], buf[7], buf[8], buf[9], buf[10], buf[11], buf[12],
                buf[13], buf[14], buf[15], buf[16], buf[17], buf[18]);
        }

        /// <summary>
        /// Copies through a temporary array, so both instances keep separate values afterwards.
        /// </summary>
        public void CopyFrom(Rates o) { var t = new float[Count]; o.Write(t); Read(t); }
        /// <summary>
        /// An all-zero array sets every field to zero, the same state ForSeverity gives for an
        /// out-of-range severity.
        /// </summary>
        public void Clear() { Read(new float[Count]); }
    }
}
