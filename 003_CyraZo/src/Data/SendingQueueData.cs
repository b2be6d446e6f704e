/*
 * One queued write: a payload, the index reported while it sends, and whether it ends the
 * transfer.
 */
namespace CyraZo.Data
{
    public class SendingQueueData
    {
        public SendingQueueData(int index, byte[] data, bool isEnd)
        {
            Index = index;
            this.Data = data;
            this.IsEnd = isEnd;
        }

        public int Index { get; }
        public byte[] Data { get; }
        public bool IsEnd { get; }
    }
}
