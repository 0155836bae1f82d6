// PLACEHOLDER: to be filled in (issue "First build (2/5)").
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace M2Launcher.Core
{
    public sealed class Channel
    {
        public ChannelGame Game;
        public ChannelLauncher Launcher;
        public List<ChannelServer> Servers = new List<ChannelServer>();
        public string Message, MessageEn, MovedTo, Register, Changelog, News;
        public bool Signed;
    }

    public sealed class ChannelGame { public string Version, Manifest, MinLauncher; }
    public sealed class ChannelLauncher { public string Version, Path, Sha256; }
    public sealed class ChannelServer { public string Name, NameEn, Host; }
    public sealed class ChangelogEntry { public string Version, Date, Title, Body; }
    public sealed class NewsItem { public string Title, Date, Body; }

    public static class RemoteReader
    {
        public static Task<Channel> ReadChannelAsync(Net net, CancellationToken ct) { throw new NotImplementedException(); }
        public static Task<Manifest> ReadManifestAsync(Net net, Channel channel, CancellationToken ct) { throw new NotImplementedException(); }
        public static Task<List<ChangelogEntry>> ReadChangelogAsync(Net net, Channel channel, bool english, CancellationToken ct) { throw new NotImplementedException(); }
        public static Task<List<NewsItem>> ReadNewsAsync(Net net, Channel channel, bool english, CancellationToken ct) { throw new NotImplementedException(); }
    }

    public static class Signature
    {
        public static bool Required { get { throw new NotImplementedException(); } }
        public static string LastKey { get; private set; }
    }

    public static class SelfUpdate
    {
        public static bool IsNewer(Channel channel) { throw new NotImplementedException(); }
        public static Task<bool> ApplyAsync(Net net, Channel channel, string passThrough, CancellationToken ct) { throw new NotImplementedException(); }
    }
}
