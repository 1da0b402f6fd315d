using VieraTv;
using Xunit;

namespace ObroTro.PanasonicTv.Tests
{
    public sealed class TvFixture
    {
        public readonly Television Tv = new Television();

        public TvFixture()
        {
            // The client's synchronous HTTP calls hold pool threads: queued commands need not wait for the pool to grow.
            System.Threading.ThreadPool.SetMinThreads(8, 8);
            Tv.Start();
        }

        public string[] Pair()
        {
            var client = new PanasonicClient("127.0.0.1");
            client.RequestPin();
            return client.AuthorizePin(Tv.Pin);
        }

        public PanasonicClient Paired()
        {
            var pairing = Pair();
            return new PanasonicClient("127.0.0.1") { AppId = pairing[0], EncryptionKey = pairing[1] };
        }
    }

    [CollectionDefinition("TV")]
    public sealed class TvCollection : ICollectionFixture<TvFixture> { }
}
