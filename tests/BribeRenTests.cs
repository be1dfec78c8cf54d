using System;
using System.Collections.Specialized;
using System.Windows.Threading;
using BribeRen;
using Xunit;

namespace Tests
{
    public class BribeRenTests
    {
        [Fact]
        public void ByteConverterWritesAndReadsTheBigEndianLayout()
        {
            Assert.Equal(new byte[] { 0, 0, 1, 2 }, ByteConverter.GetBigEndianBytes(258));
            Assert.Equal(-2, ByteConverter.GetBigEndianInt32(ByteConverter.GetBigEndianBytes(-2), 0));
            Assert.Equal(0x0102030405060708L, ByteConverter.GetBigEndianLong(new byte[] { 9, 1, 2, 3, 4, 5, 6, 7, 8 }, 1));

            // The declared length counts UTF-8 bytes, not characters, and the reader moves past it.
            byte[] declared = ByteConverter.GetDeclaredBigEndianUtf8StringBytes("שלום!");
            Assert.Equal(new byte[] { 9, 0, 0, 0 }, ByteConverter.GetReversedBytes(declared, 0, 4));
            byte[] two = new byte[declared.Length * 2];
            declared.CopyTo(two, 0);
            declared.CopyTo(two, declared.Length);
            int offset = 0;
            Assert.Equal("שלום!", ByteConverter.GetDelcaredBigEndianUtf8String(two, ref offset));
            Assert.Equal(13, offset);
            Assert.Equal("שלום!", ByteConverter.GetDelcaredBigEndianUtf8String(two, offset));
        }

        [Fact]
        public void JavaMillisecondsCountFromTheAdaptersBaseDate()
        {
            // The Unix epoch, midnight UTC, given in local time; the sum goes through a double, so
            // it is exact to well under a millisecond.
            Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 1, 500), JavaTypeAdapter.GetDateTime(1500).ToUniversalTime(), TimeSpan.FromMilliseconds(1));
        }

        private class Subscriber : DispatcherObject
        {
            public int Calls;
            public void Handler(object sender, NotifyCollectionChangedEventArgs e) { Calls++; }
        }

        [Fact]
        public void CollectionRaisesOnTheRaisingThreadForSubscribersOfThatThread()
        {
            // Mono's Dispatcher.Invoke(priority, delegate, arg, args) is not implemented, so only
            // the same-thread branch can run here.
            var collection = new MultiThreadObservableCollection<int>();
            var onThisThread = new Subscriber();
            int plainCalls = 0;
            NotifyCollectionChangedEventHandler plain = (s, e) => { Assert.Same(collection, s); plainCalls++; };
            collection.CollectionChanged += onThisThread.Handler;
            collection.CollectionChanged += plain;

            collection.Add(1);
            collection.CollectionChanged -= plain;
            collection.Add(2);

            Assert.Equal(2, onThisThread.Calls);
            Assert.Equal(1, plainCalls);
        }
    }
}
