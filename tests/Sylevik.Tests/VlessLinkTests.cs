/*
 * Checks, through xUnit facts and theories, that share links for VLESS, VMess, Trojan and
 * Shadowsocks all parse into the one VlessLink shape. It also checks that the helpers reading that
 * shape agree with it. Each test first asserts that TryParse succeeded and only then hands the
 * link to XrayTransport, ClientCaps or XrayConfigBuilder. A parse failure therefore stops the test
 * before any of the derived checks run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class VlessLinkTests
    {
        [Fact]
        public void RealityLinkYieldsEveryField()
        {
            VlessLink link;
            // The fragment is percent-encoded UTF-8, and the Remark assertion expects it decoded.
            // Reality over tcp with a vision flow is a fully buildable case, so the link keeps the
            // flow and has no unsupported reason.
            Assert.True(VlessLink.TryParse(
                "vless://11111111-1111-1111-1111-111111111111@n1.vpn-node.example:443?security=reality&sni=www.microsoft.com&pbk=demo&sid=ab12&fp=chrome&flow=xtls-rprx-vision&type=tcp#%D0%9E%D1%81%D0%BD%D0%BE%D0%B2%D0%BD%D0%BE%D0%B9%20%D1%81%D0%B5%D1%80%D0%B2%D0%B5%D1%80",
                out link));
            Assert.True(link.IsVless);
            Assert.Equal("11111111-1111-1111-1111-111111111111", link.Uuid);
            Assert.Equal("n1.vpn-node.example", link.Host);
            Assert.Equal(443, link.Port);
            Assert.Equal("tcp", link.NetworkType);
            Assert.Equal("reality", link.Security);
            Assert.Equal("demo", link.PublicKey);
            Assert.Equal("ab12", link.ShortId);
            Assert.Equal("chrome", link.Fingerprint);
            Assert.Equal("Основной сервер", link.Remark);
            // WireName takes the sni value here, not the host.
            Assert.Equal("www.microsoft.com", XrayTransport.WireName(link));
            Assert.Equal(XrayTransport.VisionFlow, XrayTransport.FlowFor(link));
            Assert.Null(XrayTransport.UnsupportedReason(link));
            Assert.Equal("tcp/reality+vision", ClientCaps.VariantLabel(link));
        }

        /// <summary>
        /// Each case breaks one rule: no port, port zero, empty user id, encryption=aes, or a
        /// scheme no parser claims.
        /// </summary>
        [Theory]
        [InlineData("vless://id@host")]
        [InlineData("vless://id@host:0")]
        [InlineData("vless://@host:443")]
        [InlineData("vless://id@host:443?encryption=aes")]
        [InlineData("http://id@host:443")]
        public void BrokenLinksAreRejected(string text)
        {
            VlessLink link;
            Assert.False(ProxyLinks.TryParse(text, out link));
            // A failed parse must also leave the out value null, so no half-filled link escapes.
            Assert.Null(link);
        }

        [Fact]
        public void OtherLinkKindsParseIntoTheSameShape()
        {
            string vmessJson = "{\"v\":\"2\",\"ps\":\"VM\",\"add\":\"vm.example\",\"port\":8443,\"id\":\"22222222-2222-2222-2222-222222222222\",\"net\":\"ws\",\"path\":\"/ws\",\"host\":\"cdn.example\",\"tls\":\"tls\",\"scy\":\"aes-128-gcm\"}";
            VlessLink vmess;
            // The VMess body is base64 of a JSON object, so the port arrives as a JSON number
            // rather than query text.
            Assert.True(ProxyLinks.TryParse("vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(vmessJson)), out vmess));
            Assert.Equal("vmess", vmess.Protocol);
            Assert.Equal(8443, vmess.Port);
            Assert.Equal("ws", vmess.NetworkType);
            // The JSON has no sni, so its host field serves as both the HTTP host and the wire
            // name.
            Assert.Equal("cdn.example", XrayTransport.HttpHost(vmess));
            Assert.Equal("cdn.example", XrayTransport.WireName(vmess));
            Assert.Equal("aes-128-gcm", XrayTransport.VmessSecurityFor(vmess));

            VlessLink trojan;
            // The password is percent-decoded, and the IPv6 brackets are stripped from the host.
            Assert.True(ProxyLinks.TryParse("trojan://p%40ss@[2001:db8::1]:443#T", out trojan));
            Assert.Equal("p@ss", trojan.Password);
            Assert.Equal("2001:db8::1", trojan.Host);
            // Trojan defaults to TLS, and an IP address is no server name.
            Assert.Equal("tls", trojan.Security);
            Assert.Equal(string.Empty, XrayTransport.WireName(trojan));

            VlessLink ss;
            // The padding is trimmed so that the parser is exercised on unpadded base64 user info
            // of the form method:password.
            string userInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes("chacha20-ietf-poly1305:secret")).TrimEnd('=');
            Assert.True(ProxyLinks.TryParse("ss://" + userInfo + "@ss.example:8388#SS", out ss));
            Assert.Equal("chacha20-ietf-poly1305", ss.Method);
            Assert.Equal("secret", ss.Password);
            // The label is only the protocol, with no transport or security part.
            Assert.Equal("ss", ClientCaps.VariantLabel(ss));
        }

        /// <summary>
        /// Reasons read kind:value, and null means the core can build the link, as for h2 with tls.
        /// For grpc with reality, the reported reason is the missing public key.
        /// </summary>
        [Theory]
        [InlineData("type=xhttp&security=tls", "network:xhttp")]
        [InlineData("type=ws&security=reality&pbk=k", "reality:ws")]
        [InlineData("type=grpc&security=reality", "reality:no_public_key")]
        [InlineData("type=tcp&security=xtls", "security:xtls")]
        [InlineData("type=h2&security=tls", null)]
        public void TransportsTheCoreCannotBuildAreNamed(string query, string reason)
        {
            VlessLink link;
            Assert.True(VlessLink.TryParse("vless://id@h.example:443?" + query, out link));
            Assert.Equal(reason, XrayTransport.UnsupportedReason(link));
        }

        [Fact]
        public void VisionFlowOnlyAppliesToTcpWithTls()
        {
            VlessLink ws;
            // Vision is dropped for ws even though the link asks for it, so the label has no
            // +vision suffix.
            Assert.True(VlessLink.TryParse("vless://id@h.example:443?type=ws&security=tls&flow=xtls-rprx-vision", out ws));
            Assert.Equal(string.Empty, XrayTransport.FlowFor(ws));
            Assert.Equal("ws/tls", ClientCaps.VariantLabel(ws));
        }

        [Fact]
        public void LinkStringBecomesTheCoreOutbound()
        {
            VlessLink link;
            // The link gives no type parameter, yet the stream network comes out as tcp.
            Assert.True(ProxyLinks.TryParse("vless://33333333-3333-3333-3333-333333333333@n1.vpn-node.example:443?security=reality&sni=www.microsoft.com&pbk=KEY&sid=ab&fp=chrome&flow=xtls-rprx-vision#N", out link));
            var config = Json.ParseObject(XrayConfigBuilder.Build(link));

            var proxy = (Dictionary<string, object>)((List<object>)config["outbounds"])[0];
            Assert.Equal("vless", Json.GetString(proxy, "protocol"));
            var server = (Dictionary<string, object>)((List<object>)Json.GetObject(proxy, "settings")["vnext"])[0];
            Assert.Equal("n1.vpn-node.example", Json.GetString(server, "address"));
            Assert.Equal(443, Json.GetInt(server, "port", 0));
            var user = (Dictionary<string, object>)((List<object>)server["users"])[0];
            Assert.Equal(link.Uuid, Json.GetString(user, "id"));
            Assert.Equal(XrayTransport.VisionFlow, Json.GetString(user, "flow"));
            var stream = Json.GetObject(proxy, "streamSettings");
            Assert.Equal("tcp", Json.GetString(stream, "network"));
            Assert.Equal("reality", Json.GetString(stream, "security"));
            var reality = Json.GetObject(stream, "realitySettings");
            Assert.Equal("KEY", Json.GetString(reality, "publicKey"));
            Assert.Equal("www.microsoft.com", Json.GetString(reality, "serverName"));

            VlessLink unsupported;
            Assert.True(VlessLink.TryParse("vless://id@h.example:443?type=xhttp", out unsupported));
            // An xhttp link parses, but Build throws on it, matching the network:xhttp reason
            // above.
            Assert.Throws<UnsupportedTransportException>(() => XrayConfigBuilder.Build(unsupported));
        }
    }
}
