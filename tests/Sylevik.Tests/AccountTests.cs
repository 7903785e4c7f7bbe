/*
 * Exercises the account client code against a local ListenerServer, which answers each request
 * from a handler and records it. Each test can then check both how a reply is read (AccountState,
 * ApiException, access and device results) and what was sent (method, path, headers, JSON body).
 * Tests that touch process-wide state either restore it, as with DeviceId.StepSink, or accept
 * either outcome, as with the recent TLS failure memory. A few tests need no server and check
 * helpers only: address checks, the account cache and error texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class AccountTests
    {
        [Fact]
        public void DeviceIdStepsStartWithSmbiosAndGiveOneStableId()
        {
            var lines = new List<string>();
            // StepSink is static, so the previous sink is saved here and put back in finally;
            // otherwise later tests would keep writing into this list.
            Action<string> before = DeviceId.StepSink;
            DeviceId.StepSink = lines.Add;
            try
            {
                // Gathering twice must give the same value, and the first step line recorded must
                // be the smbios one.
                string first = DeviceId.Gather();
                string second = DeviceId.Gather();
                Assert.Equal(DeviceId.StepLine("smbios"), lines[0]);
                Assert.Equal(first, second);
                // Null is accepted, but any non-null id must pass IsUsable.
                Assert.True(first == null || DeviceId.IsUsable(first));
                Assert.StartsWith("sources=", DeviceId.LastGatherReport);
            }
            finally
            {
                DeviceId.StepSink = before;
            }
            // IsUsable rejects a too-short value and one containing spaces. Hash gives 64
            // characters even for a one-letter input.
            Assert.False(DeviceId.IsUsable("short"));
            Assert.False(DeviceId.IsUsable("has a space in it here"));
            Assert.Equal(64, DeviceId.Hash("x").Length);
        }

        [Fact]
        public void TokenStoreKeepsTheTokenProtectedUntilDeleted()
        {
            // A fresh file name per run keeps runs apart. The file is removed in finally even when
            // an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), "sylevik-token-" + Guid.NewGuid().ToString("N") + ".bin");
            var store = new DpapiStore(path);
            try
            {
                // Before any Save, the file does not exist and Load gives null.
                Assert.Null(store.Load());
                store.Save("tok-secret");
                // The token must not appear as plain text in the file.
                Assert.DoesNotContain("tok-secret", File.ReadAllText(path));
                // A second store on the same path reads the token back, so the value lives in the
                // file, not in the instance.
                Assert.Equal("tok-secret", new DpapiStore(path).Load());
                // Saving again replaces the old token.
                store.Save("tok-2");
                Assert.Equal("tok-2", store.Load());
                store.Delete();
                Assert.Null(store.Load());
            }
            finally
            {
                File.Delete(path);
            }
        }

        private const string Hwid = "hwid-1234567890abcdef";

        /// <summary>
        /// The canned account reply. accountId is a JSON number that must come back as the string
        /// "42". trafficUsedBytes (123456789012) exceeds the int range, so it must be read as a
        /// long. The same body feeds the cache and revoke tests below.
        /// </summary>
        private const string AccountBody = "{\"clientToken\":\"tok-2\",\"accountId\":42,\"subUrl\":\"https://subscription.example/s/abc\","
            + "\"status\":\"active\",\"expireAt\":\"2030-01-10T00:00:00Z\",\"daysLeft\":30,\"deviceLimit\":3,\"devicesUsed\":1,"
            + "\"autoRenew\":true,\"planTitle\":\"Личная\",\"planCode\":\"personal_1m\",\"isTrial\":false,\"hasEmail\":true,"
            + "\"trafficUsedBytes\":123456789012,\"trial\":{\"granted\":false,\"reason\":\"already_used\"},"
            + "\"endedSessions\":{\"reason\":\"session_limit\",\"deviceLimit\":3,\"devices\":[{\"deviceName\":\"PC\",\"platform\":\"windows\"}]}}";

        [Fact]
        public void SignInYieldsTheAccountState()
        {
            using (var server = new ListenerServer(seen => ListenerServer.Json(200, AccountBody)))
            {
                var auth = new AuthApi(server.BaseUrl, Hwid, "legacy/1.4.132", 5000);
                // The address has surrounding spaces and capitals; the request body must carry it
                // trimmed and lowercased.
                AccountState account = auth.Login("  User@Mail.Example ", "secret-pass", "DESKTOP-1", "Windows 10", "1.4.132");

                Assert.Equal("tok-2", account.ClientToken);
                Assert.Equal("42", account.AccountId);
                Assert.Equal("active", account.Status);
                Assert.Equal(30, account.DaysLeft);
                Assert.Equal(3, account.DeviceLimit);
                Assert.Equal(123456789012L, account.TrafficUsedBytes);
                Assert.Equal(false, account.TrialGranted);
                // expireAt is parsed as UTC midnight of its date.
                Assert.Equal(new DateTime(2030, 1, 10, 0, 0, 0, DateTimeKind.Utc), account.ExpiresParsed);
                Assert.NotNull(account.EndedSessions);

                // Requests are recorded in arrival order, so index 0 is the login call.
                var request = server.Requests[0];
                Assert.Equal("POST", request.Method);
                Assert.Equal("/app/v1/auth/login", request.PathAndQuery);
                Assert.Equal(Hwid, request.Headers["x-hwid"]);
                var sent = Json.ParseObject(request.Body);
                Assert.Equal("user@mail.example", Json.GetString(sent, "email"));
                Assert.Equal("DESKTOP-1", Json.GetString(sent, "deviceName"));
            }
        }

        [Fact]
        public void CodeStepsUseTheTokenAndAddressOfTheStepBefore()
        {
            // One handler serves all four calls by path: register gets mailSent, recover gets an
            // empty 204, and the rest get the account body.
            using (var server = new ListenerServer(seen =>
                seen.PathAndQuery.EndsWith("/register") ? ListenerServer.Json(200, "{\"mailSent\":true}")
                : seen.PathAndQuery.EndsWith("/recover") ? new ListenerServer.Reply { Status = 204 }
                : ListenerServer.Json(200, AccountBody)))
            {
                var auth = new AuthApi(server.BaseUrl, Hwid, "t", 5000);
                // The order matters. VerifyEmail is given only the code, yet request 1 must carry
                // Bearer tok-1 from Register. ResetPassword is given no address, yet request 3
                // must carry the one from Recover, lowercased.
                auth.Register("tok-1", "a@b.example", "password1");
                auth.VerifyEmail("123456");
                auth.Recover("C@D.example");
                auth.ResetPassword("654321", "password2");

                Assert.Equal("Bearer tok-1", server.Requests[1].Headers["Authorization"]);
                Assert.Equal("123456", Json.GetString(Json.ParseObject(server.Requests[1].Body), "code"));
                var reset = Json.ParseObject(server.Requests[3].Body);
                Assert.Equal("c@d.example", Json.GetString(reset, "email"));
                Assert.Equal("654321", Json.GetString(reset, "code"));
            }
        }

        [Fact]
        public void WrongCodeCarriesTheAttemptsLeft()
        {
            using (var server = new ListenerServer(seen =>
                ListenerServer.Json(400, "{\"code\":\"bad_code\",\"detail\":\"no\",\"context\":{\"attempts_left\":2}}")))
            {
                var auth = new AuthApi(server.BaseUrl, Hwid, "t", 5000);
                // A 400 with a JSON error body becomes an ApiException carrying the status, the
                // code and context.attempts_left.
                var ex = Assert.Throws<ApiException>(() => auth.VerifyEmail("000000"));
                Assert.Equal(400, ex.StatusCode);
                Assert.Equal("bad_code", ex.Code);
                Assert.Equal(2, ex.AttemptsLeft);
                // The user-facing message must mention the two attempts left.
                Assert.Contains("2", AuthApi.ErrorMessage(ex));
                // A refused POST is not sent again.
                Assert.Single(server.Requests);
            }
        }

        [Fact]
        public void OwnEmailRefusalAsksToSignInInsteadOfBlamingTheNetwork()
        {
            // A zero status with code departed_email gives the fixed own-email text instead of a
            // network message.
            Assert.Equal(NewAccountPolicy.OwnEmailText, AuthApi.ErrorMessage(new ApiException(0, "departed_email", "own")));
            // A plain network failure still gets the network text (or the TLS explanation when a
            // TLS failure was seen lately: that memory is process-wide, so other tests may set it).
            Assert.Equal(SecureTransport.DescribeNetworkFailure("Нет соединения с сервером. Проверьте интернет."),
                AuthApi.ErrorMessage(new ApiException(0, "network_error", "down")));
        }

        [Fact]
        public void RateLimitBecomesAnApiExceptionWithItsRetryAfter()
        {
            using (var server = new ListenerServer(seen =>
                ListenerServer.Json(429, "{\"code\":\"rate_limited\",\"detail\":\"slow down\",\"context\":{\"retry_after_s\":120}}")))
            {
                var api = new TrialApi(server.BaseUrl, Hwid, "t", null, 5000);
                var ex = Assert.Throws<ApiException>(() => api.GetMe("tok"));
                Assert.Equal(429, ex.StatusCode);
                Assert.Equal("rate_limited", ex.Code);
                // The detail field becomes the exception message, and context.retry_after_s
                // becomes RetryAfterSeconds.
                Assert.Equal("slow down", ex.Message);
                Assert.Equal(120, ex.RetryAfterSeconds);
                // A rate limit carries no session-end information.
                Assert.Null(ex.SessionEnd);
                // TryGetMe makes a second request and reports the 429 as Transient instead of
                // throwing.
                Assert.Equal(MeRefreshKind.Transient, api.TryGetMe("tok").Kind);
                // Request 0 is the GetMe call; the token is sent as a bearer header.
                Assert.Equal("Bearer tok", server.Requests[0].Headers["Authorization"]);
            }
        }

        [Fact]
        public void InvalidTokenCarriesWhyTheSessionEnded()
        {
            using (var server = new ListenerServer(seen => ListenerServer.Json(401,
                "{\"code\":\"invalid_token\",\"detail\":\"revoked\",\"context\":{\"reason\":\"session_limit\",\"by\":{\"deviceName\":\"Phone\",\"platform\":\"android\"},\"deviceLimit\":1}}")))
            {
                var api = new TrialApi(server.BaseUrl, Hwid, "t", null, 5000);
                var ex = Assert.Throws<ApiException>(() => api.GetMe("tok"));
                Assert.Equal(401, ex.StatusCode);
                // The 401 context is read into SessionEnd: the reason, the device named under
                // by.deviceName, and the device limit.
                Assert.NotNull(ex.SessionEnd);
                Assert.Equal("session_limit", ex.SessionEnd.Reason);
                Assert.Equal("Phone", ex.SessionEnd.ByDeviceName);
                Assert.Equal(1, ex.SessionEnd.DeviceLimit);

                // TryGetMe classifies a 401 as Unauthorized and keeps the parsed error, session
                // end included.
                MeRefresh refresh = api.TryGetMe("tok");
                Assert.Equal(MeRefreshKind.Unauthorized, refresh.Kind);
                Assert.Equal("session_limit", refresh.Error.SessionEnd.Reason);
                // A revoked session of a paid account keeps the sign-in barrier: no fresh trial.
                AccountState paid = TrialApi.ReadAccountState(Json.ParseObject(AccountBody));
                // Decide gets null as its first argument and the account parsed from AccountBody,
                // which is active with a plan, and must answer SignIn.
                Assert.Equal(RevokeAction.SignIn, RevokedSessionPolicy.Decide(null, paid));
            }
        }

        [Fact]
        public void NoAnswerIsANetworkErrorThatNeverLeft()
        {
            string deadUrl;
            // The server is disposed at once, so the address points at a port where nothing
            // answers.
            using (var server = new ListenerServer(seen => ListenerServer.Json(200, "{}"))) deadUrl = server.BaseUrl;
            var auth = new AuthApi(deadUrl, Hwid, "t", 3000);
            var ex = Assert.Throws<ApiException>(() => auth.Login("a@b.example", "password1", "pc", "os", "1"));
            // No reply means status 0 and code network_error, and ApiRetry.IsPreSend must count
            // the request as never sent.
            Assert.Equal(0, ex.StatusCode);
            Assert.Equal("network_error", ex.Code);
            Assert.True(ApiRetry.IsPreSend(ex));
        }

        [Fact]
        public void ExpiredSubscriptionIsDeniedAndAnUnpaidAccountGetsNoTrialAgain()
        {
            // Only the exact subscription path gets the denial with reason expired. Every other
            // request, here the trial request, gets an expired account whose trial was refused as
            // already used.
            using (var server = new ListenerServer(seen => seen.PathAndQuery == "/app/v1/subscription"
                ? ListenerServer.Json(200, "{\"allowed\":false,\"reason\":\"expired\"}")
                : ListenerServer.Json(200, "{\"clientToken\":\"t\",\"status\":\"expired\",\"trial\":{\"granted\":false,\"reason\":\"already_used\"}}")))
            {
                var api = new TrialApi(server.BaseUrl, Hwid, "t", null, 5000);
                SubscriptionAccess access = api.GetSubscriptionAccess("tok");
                Assert.True(access.IsDenied);
                // Reason expired is read as SubscriptionEnded.
                Assert.Equal(SubscriptionAccessReason.SubscriptionEnded, access.ReasonKind);

                AccountState account = api.RequestTrial("pc", "Windows", "1.4.132");
                // A trial refused as already used counts as a paid entry and does not open the
                // activation window.
                Assert.Equal(TrialGrantAnswer.AlreadyUsed, TrialGrantPolicy.Read(account));
                Assert.True(TrialGrantPolicy.IsPaidEntry(account));
                Assert.False(TrialGrantPolicy.OpensActivationWindow(account));
            }
        }

        [Fact]
        public void CachedAccountCountsItsDaysAgainAndKeepsNoToken()
        {
            AccountState account = TrialApi.ReadAccountState(Json.ParseObject(AccountBody));
            // Traced: saved on 1 Jan, restored on 7 Jan at 12:00, with expiry on 10 Jan at 00:00,
            // leaves 2.5 days. The expected 3 shows a part day counts as a whole one, and the
            // saved daysLeft of 30 is not kept.
            var saved = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            string record = AccountCache.Serialize(account, saved);
            // The record must not contain the client token, and the restored account has none,
            // while plan code and auto-renew survive.
            Assert.DoesNotContain("tok-2", record);

            AccountState restored = AccountCache.Restore(record, new DateTime(2030, 1, 7, 12, 0, 0, DateTimeKind.Utc));
            Assert.Null(restored.ClientToken);
            Assert.Equal(3, restored.DaysLeft);
            Assert.Equal("personal_1m", restored.PlanCode);
            Assert.Equal(true, restored.AutoRenew);
            // An expiry already past gives 0 days, not a negative count: 1 Feb is after 10 Jan.
            Assert.Equal(0, AccountCache.DaysLeftFrom("2030-01-10T00:00:00Z", new DateTime(2030, 2, 1, 0, 0, 0, DateTimeKind.Utc)));
            // A record that is not JSON restores to null rather than throwing.
            Assert.Null(AccountCache.Restore("not json", saved));
        }

        [Theory]
        [InlineData("", AuthApi.EmailProblem.Empty)]
        [InlineData(" user@mail.example ", AuthApi.EmailProblem.None)]
        [InlineData("usеr@mail.example", AuthApi.EmailProblem.NonAscii)]
        [InlineData("user@mail", AuthApi.EmailProblem.Format)]
        [InlineData("a@b@c.example", AuthApi.EmailProblem.Format)]
        public void TypedAddressIsChecked(string email, AuthApi.EmailProblem expected)
        {
            Assert.Equal(expected, AuthApi.CheckEmail(email));
        }

        // The account's VPN devices are listed, one is unlinked by its id, then all.
        [Fact]
        public void VpnDevicesAreListedAndUnlinked()
        {
            // GET returns three devices: one with an empty publicId, and one named by "name"
            // instead of "title". POSTs get 204.
            using (var server = new ListenerServer(seen => seen.Method == "GET"
                ? ListenerServer.Json(200, "{\"devices\":[{\"publicId\":\"vd1\",\"title\":\"Телефон\",\"platform\":\"android\"},"
                    + "{\"publicId\":\"\",\"title\":\"без id\"},{\"publicId\":\"vd2\",\"name\":\"ПК\"}]}")
                : new ListenerServer.Reply { Status = 204 }))
            {
                var api = new TrialApi(server.BaseUrl, Hwid, "t", null, 5000);
                VpnDevicesResult devices = api.GetVpnDevices("tok");
                // The entry with an empty publicId is dropped and the other two keep their order;
                // "name" fills Title when "title" is absent.
                Assert.Equal(new[] { "vd1", "vd2" }, devices.Devices.ConvertAll(d => d.PublicId));
                Assert.Equal("ПК", devices.Devices[1].Title);
                // The reply carries no disabled marker, and Disabled reads false.
                Assert.False(devices.Disabled);

                // The public id goes into the path: vd1 becomes /app/v1/vpn-devices/vd1/unlink.
                api.UnlinkVpnDevice("tok", devices.Devices[0].PublicId);
                api.UnlinkAllVpnDevices("tok");

                Assert.Equal("/app/v1/vpn-devices", server.Requests[0].PathAndQuery);
                Assert.Equal("POST", server.Requests[1].Method);
                Assert.Equal("/app/v1/vpn-devices/vd1/unlink", server.Requests[1].PathAndQuery);
                Assert.Equal("Bearer tok", server.Requests[1].Headers["Authorization"]);
                // Unlinking all uses its own path rather than one call per device.
                Assert.Equal("/app/v1/vpn-devices/unlink-all", server.Requests[2].PathAndQuery);
            }
        }
    }
}
