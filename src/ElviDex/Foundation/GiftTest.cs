/*
 * Plain data holders for gift tests: a gift with its single-unit diamond price, a viewer list with
 * a source-availability flag, options bundling a catalog hash, gifts, viewers and a fallback
 * viewer, and a receipt of a sent gift. Only the two ToString overrides hold logic.
 */
using System.Collections.Generic;

namespace ElviDex.Foundation
{
    internal sealed class GiftTestDefinition
    {
        public string giftId;
        public string name;
        public long singleDiamond;
        /// <summary>
        /// Builds picker text such as "Rose  ·  10 钻  ·  ID 7" from name, single-unit diamonds and
        /// ID.
        /// </summary>
        public override string ToString() { return name + "  ·  " + singleDiamond + " 钻  ·  ID " + giftId; }
    }

    internal sealed class GiftTestViewer
    {
        public string recordId;
        public string nickname;
        public string uid;
        /// <summary>
        /// The uid is appended only when recordId is non-empty, so a viewer without a recordId
        /// shows just the nickname even if uid is set.
        /// </summary>
        public override string ToString() { return nickname + (string.IsNullOrEmpty(recordId) ? "" : " · " + uid); }
    }

    internal sealed class GiftTestViewers
    {
        public bool sourceAvailable;
        public System.Collections.Generic.List<GiftTestViewer> items;
    }

    internal sealed class GiftTestOptions
    {
        public string catalogHash;
        public System.Collections.Generic.List<GiftTestDefinition> entries;
        public GiftTestViewers viewers;
        public GiftTestViewer fallback;
    }

    internal sealed class GiftTestReceipt
    {
        public string operationId;
        public string giftId;
        public string giftName;
        public string viewerName;
        public string sourceEventId;
        public string status;
        public long quantity;
        public long totalDiamonds;
        public long chargedDiamonds;
        public bool duplicate;
    }
}
