using System.Collections.Generic;

namespace CyleNor.Config
{
    // 占位：由“Activity log”议题实现
    public class LogStatistics
    {
        public long TcpCount, UdpCount, SaasCount, PopCount, DirectCount, RejectCount, ErrorCount, TotalCount;
        public double GetTcpPercent() { return 0; }
        public double GetUdpPercent() { return 0; }
        public List<KeyValuePair<string, long>> GetTopTargets(int n) { return new List<KeyValuePair<string, long>>(); }
        public List<KeyValuePair<string, long>> GetTopTargetsByBytes(int n) { return new List<KeyValuePair<string, long>>(); }
    }
}
