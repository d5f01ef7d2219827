using System;

namespace IxmeZo.Mseries.QtCreator
{
    //-====================================================================================================-//
    // Track aperture modes (tapt) and image description extensions (clap, pasp, colr, fiel).

    /// <summary>
    /// Aperture dimensions: version/flags, width and height in 16.16 fixed point.
    /// </summary>
    public abstract class ApertureAtom : BaseAtom
    {
        private double width;
        private double height;

        protected ApertureAtom(string code, double w, double h)
        {
            name = code;
            width = w;
            height = h;
            baseLength = 12;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, 0);
            OutputLong(location + 4, (Int64)Math.Round(width * 65536));
            OutputLong(location + 8, (Int64)Math.Round(height * 65536));
            return (12);
        }
    }

    /// <summary>Clean aperture dimensions.</summary>
    public class Clef : ApertureAtom { public Clef(double w, double h) : base("clef", w, h) { } }
    /// <summary>Production aperture dimensions.</summary>
    public class Prof : ApertureAtom { public Prof(double w, double h) : base("prof", w, h) { } }
    /// <summary>Encoded pixels dimensions.</summary>
    public class Enof : ApertureAtom { public Enof(double w, double h) : base("enof", w, h) { } }

    //-----//

    /// <summary>
    /// Colour parameters ('nclc'): primaries, transfer function and matrix indexes.
    /// </summary>
    public class Colr : BaseAtom
    {
        protected int primaries = 2;
        protected int transfer = 2;
        protected int matrix = 2;

        public Colr()
        {
            name = "colr";
            baseLength = 10;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputString(location, "nclc");
            OutputTwo(location + 4, primaries);
            OutputTwo(location + 6, transfer);
            OutputTwo(location + 8, matrix);
            return (10);
        }
    }

    /// <summary>ITU-R BT.709.</summary>
    public class ColrHD : Colr
    {
        public ColrHD()
        {
            primaries = 1;
            transfer = 1;
            matrix = 1;
        }
    }

    /// <summary>SMPTE-C primaries (525) or EBU (625), BT.709 transfer, BT.601 matrix.</summary>
    public class ColrDvSD : Colr
    {
        public ColrDvSD(bool ntsc)
        {
            primaries = ntsc ? 6 : 5;
            transfer = 1;
            matrix = 6;
        }
    }

    /// <summary>
    /// Field handling: one field (progressive) or two fields in an order left unspecified.
    /// </summary>
    public class Fiel : BaseAtom
    {
        private bool progressive;

        public Fiel(bool progressive)
        {
            name = "fiel";
            baseLength = 2;
            this.progressive = progressive;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputOne(location, progressive ? 1 : 2);
            OutputOne(location + 1, 0);
            return (2);
        }
    }

    //-----//

    /// <summary>
    /// Pixel aspect ratio: horizontal and vertical spacing.
    /// </summary>
    public class Pasp : BaseAtom
    {
        protected uint hSpacing = 1;
        protected uint vSpacing = 1;

        public Pasp()
        {
            name = "pasp";
            baseLength = 8;
        }

        protected void SetSpacing(uint h, uint v)
        {
            uint a = h, b = v;
            while (b != 0)
            {
                uint t = a % b;
                a = b;
                b = t;
            }
            hSpacing = h / a;
            vSpacing = v / a;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, hSpacing);
            OutputLong(location + 4, vSpacing);
            return (8);
        }
    }

    /// <summary>Pixels of a 16:9 picture stored at width x height.</summary>
    public class PaspHd : Pasp { public PaspHd(uint w, uint h) { SetSpacing(16 * h, 9 * w); } }
    /// <summary>AVC-Intra: 16:9 picture, 1440 or 960 wide for AVC-I 50.</summary>
    public class PaspAVCI : PaspHd { public PaspAVCI(uint w, uint h) : base(w, h) { } }
    /// <summary>DVCPRO HD 1080i, described at 1920 x 1080.</summary>
    public class PaspDV100_1080i : PaspHd { public PaspDV100_1080i() : base(1920, 1080) { } }
    /// <summary>DVCPRO HD 720p, described at 1280 x 720.</summary>
    public class PaspDV100_720p : PaspHd { public PaspDV100_720p() : base(1280, 720) { } }

    /// <summary>DV 525 and 625, 4:3 or 16:9.</summary>
    public class PaspDvSD : Pasp
    {
        public PaspDvSD(bool ntsc, bool wide)
        {
            if (ntsc)
                SetSpacing(wide ? 40u : 10u, wide ? 33u : 11u);
            else
                SetSpacing(wide ? 118u : 59u, wide ? 81u : 54u);
        }
    }

    //-----//

    /// <summary>
    /// Clean aperture: width, height and centre offsets as fractions (numerator, denominator).
    /// </summary>
    public class Clap : BaseAtom
    {
        protected uint cleanWidth;
        protected uint cleanHeight;

        public Clap()
        {
            name = "clap";
            baseLength = 32;
        }

        public override Int64 DoOutputBasicFixedPart(Int64 location)
        {
            OutputLong(location, cleanWidth);
            OutputLong(location + 4, 1);
            OutputLong(location + 8, cleanHeight);
            OutputLong(location + 12, 1);
            OutputLong(location + 16, 0);                            // centred
            OutputLong(location + 20, 1);
            OutputLong(location + 24, 0);
            OutputLong(location + 28, 1);
            return (32);
        }
    }

    /// <summary>
    /// HD 16:9: 18 lines and the matching 16:9 width (32 square pixels) outside the clean aperture.
    /// </summary>
    public class ClapHd : Clap
    {
        public ClapHd(uint w, uint h)
        {
            cleanWidth = w - 18 * w / h;
            cleanHeight = h - 18;
        }
    }

    /// <summary>AVC-Intra 50 (1440 x 1080 or 960 x 720 stored).</summary>
    public class ClapAVCI50 : ClapHd { public ClapAVCI50(uint w, uint h) : base(w, h) { } }
    /// <summary>AVC-Intra 100 (1920 x 1080 or 1280 x 720).</summary>
    public class ClapAVCI100 : ClapHd { public ClapAVCI100(uint w, uint h) : base(w, h) { } }

    /// <summary>DVCPRO HD 1080i, described at 1920 x 1080 at either rate.</summary>
    public class ClapDV100_1080i : ClapHd { public ClapDV100_1080i(bool ntsc) : base(1920, 1080) { } }
    /// <summary>DVCPRO HD 720p, described at 1280 x 720 at either rate.</summary>
    public class ClapDV100_720p : ClapHd { public ClapDV100_720p(bool ntsc) : base(1280, 720) { } }

    /// <summary>DV 525 (704 x 480) and 625 (704 x 576).</summary>
    public class ClapDvSD : Clap
    {
        public ClapDvSD(bool ntsc)
        {
            cleanWidth = 704;
            cleanHeight = ntsc ? 480u : 576u;
        }
    }
}
