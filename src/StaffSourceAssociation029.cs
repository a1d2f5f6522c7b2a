/*
 * Maps logical views to catalog views for moving frames, and checks walk sprites against a fixed
 * table of rects and pivots. CatalogView leaves views unchanged for bank 0, the standing frame
 * that the frame selector reports when not moving, and swaps views 1 and 7 for any moving bank.
 * ValidateWalk finds the table row as view × 8 + index and requires all six values to match within
 * 0.0001. For example, view 2 and index 3 give row 19, which expects rect (395, 794, 118, 134) and
 * pivot (67, 0).
 */
using UnityEngine;

namespace SeltaVik
{
    internal static class StaffSourceAssociation029
    {
        internal static int CatalogView(int logicalView, int bank)
        {
            // Bank 0 and below keep the logical view, and only positive banks swap views 1 and 7.
            if (bank <= 0) { return logicalView; }
            switch (logicalView) { case 7: return 1; case 1: return 7; }
            return logicalView;
        }
        internal static void ValidateWalk(int view, int index, Sprite frame)
        {
            // The bounds are checked here before indexing, so a bad view or index fails through
            // Need and not through an array index error.
            LightstormCompleteCatalog029.Need(frame && view >= 0 && view < 8 && index >= 0 && index < 8, "Invalid exact walk sample");
            int i = view * 8 + index;
            Rect r = frame.rect; Vector2 p = frame.pivot;
            float[] values = { r.x, r.y, r.width, r.height, p.x, p.y };
            for (int n = 0; n < 6; n++) { LightstormCompleteCatalog029.Need(Mathf.Abs(values[n] - Walk[i, n]) < .0001f, "Published exact gait rect/pivot changed: " + view + "/" + index); }
        }
        /// <summary>
        /// There are 64 rows, one per view and walk frame, with 8 views of 8 frames in view order.
        /// Each row holds x, y, width and height of the rect, then pivot x and pivot y.
        /// </summary>
        internal static readonly float[,] Walk =
        {
            {2,1096,102,142,60,2},{133,1096,103,142,55,1},{264,1095,106,143,56,1},{395,1097,110,141,59,1},{526,1095,104,143,58,2},{657,1095,94,143,61,1},{788,1095,95,143,58,1},{919,1094,95,144,62,1},
            {2,939,112,144,69,1},{133,937,121,146,67,2},{264,936,126,147,71,2},{395,939,122,144,70,1},{526,938,114,145,72,1},{657,938,103,145,66,1},{788,939,103,144,70,1},{919,938,105,145,68,1},
            {2,793,108,135,65,1},{133,796,115,132,64,0},{264,795,126,133,69,1},{395,794,118,134,67,0},{526,795,114,133,68,1},{657,794,109,134,66,1},{788,798,108,130,69,0},{919,796,107,132,69,1},
            {2,633,106,140,65,1},{133,628,122,145,67,0},{264,625,127,148,72,0},{395,627,122,146,69,0},{526,625,114,148,68,1},{657,622,106,151,68,1},{788,625,107,148,66,1},{919,624,101,149,64,1},
            {2,478,99,140,39,0},{133,475,108,143,45,1},{264,476,110,142,50,1},{395,475,101,143,47,1},{526,474,104,144,42,1},{657,476,103,142,38,1},{788,474,104,144,46,1},{919,472,103,146,40,1},
            {2,323,106,140,40,1},{133,318,119,145,50,0},{264,315,123,148,51,0},{395,317,119,146,50,0},{526,315,114,148,45,1},{657,312,104,151,35,1},{788,315,103,148,35,1},{919,314,98,149,34,1},
            {2,173,108,135,42,1},{133,176,113,132,49,0},{264,175,122,133,53,1},{395,174,116,134,48,0},{526,175,114,133,45,1},{657,174,109,134,42,1},{788,178,108,130,38,0},{919,176,106,132,36,1},
            {2,9,112,144,42,1},{133,7,120,146,52,2},{264,6,123,147,52,2},{395,9,121,144,50,1},{526,8,114,145,42,1},{657,8,100,145,33,1},{788,9,99,144,28,1},{919,8,103,145,34,1}
        };
    }
}
