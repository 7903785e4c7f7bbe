using System.Collections.Generic;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    // The notices screen's cards in its two groups: the unread ones first, then the read ones.
    internal sealed class NoticeGroups
    {
        // No cards yet: the screen before its first build.
        public NoticeGroups() : this(null, null)
        {
        }

        public NoticeGroups(List<NoticeCard> fresh, List<NoticeCard> read)
        {
            Fresh = fresh ?? new List<NoticeCard>();
            Read = read ?? new List<NoticeCard>();
        }

        public List<NoticeCard> Fresh { get; private set; }
        public List<NoticeCard> Read { get; private set; }

        // Fresh cards first: the screen places its captions by that order.
        public List<NoticeCard> All()
        {
            List<NoticeCard> all = new List<NoticeCard>(Fresh.Count + Read.Count);
            all.AddRange(Fresh);
            all.AddRange(Read);
            return all;
        }
    }
}
