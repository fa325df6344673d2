// Stand-in for the maker's Velletra.Comm.Comm.RestApi.
using System.Collections.Generic;
using Velletra.Base.Graphics;

namespace Velletra.Comm.Comm.RestApi
{
    public enum ECaptureAvailability
    {
        Available,
        Hidden,
        Blank,
        Hung
    }

    public class SCapturerOptionsResponseSuccess
    {
        public List<CaptureOptionData> options;

        public class CaptureOptionData
        {
            public string Id;
            public Image2D Thumbnail;
            public ECaptureAvailability Availability;
        }
    }
}
