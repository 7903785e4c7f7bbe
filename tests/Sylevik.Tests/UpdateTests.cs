/*
 * Exercises the update pipeline end to end without a network. Release and key documents are signed
 * here, checked by ReleaseVerifier against a test-only trust, and checked against an UpdateState
 * whose key-epoch and sequence floors persist to a temp file. Other tests run the download, retry,
 * install-launch and version policies on hand-picked inputs. A local ListenerServer stands in for
 * the backend, so TrialApi's manifest request can be read back. Each test builds its own state
 * under a fresh GUID directory, so tests share no files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class UpdateTests
    {
        // A root and a release key of the test's own; production holds no roots in this build.
        private static readonly RSACryptoServiceProvider Root = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// Its public half goes into the keys document under id rel-1, and it signs every release,
        /// so a release verifies only through a certificate that Root has signed.
        /// </summary>
        private static readonly RSACryptoServiceProvider ReleaseKey = new RSACryptoServiceProvider(2048);

        /// <summary>
        /// Builds the signed envelope that the verifier parses: base64 of the UTF-8 payload, a key
        /// id and an RSA SHA-256 signature over those same bytes. The key id is only a label, so a
        /// test can claim a trusted id while signing with another key.
        /// </summary>
        private static string Signed(RSACryptoServiceProvider key, string keyId, string document)
        {
            byte[] payload = Encoding.UTF8.GetBytes(document);
            byte[] sig = key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            return Json.Serialize(new Dictionary<string, object>
            {
                { "payload", Convert.ToBase64String(payload) }, { "key", keyId }, { "sig", Convert.ToBase64String(sig) }
            });
        }

        /// <summary>
        /// Only public parameters are exported, and the epoch is an argument so that tests can
        /// probe the key-epoch floor.
        /// </summary>
        private static string KeysDocument(int epoch)
        {
            RSAParameters p = ReleaseKey.ExportParameters(false);
            return "{\"type\":\"sylevik.keys\",\"epoch\":" + epoch + ",\"keys\":[{\"id\":\"rel-1\",\"n\":\""
                + Convert.ToBase64String(p.Modulus) + "\",\"e\":\"" + Convert.ToBase64String(p.Exponent) + "\"}]}";
        }

        /// <summary>
        /// Only seq and arch vary. Version, channel, build and validity window are fixed, so tests
        /// can change one field and see the verifier react to it.
        /// </summary>
        private static string ReleaseDocument(int seq, string arch)
        {
            return "{\"type\":\"sylevik.release\",\"seq\":" + seq + ",\"build\":\"legacy\",\"arch\":\"" + arch
                + "\",\"channel\":\"stable\",\"version\":\"1.4.140\",\"issuedAt\":\"2026-01-01T00:00:00Z\","
                + "\"notAfter\":\"2026-02-01T00:00:00Z\",\"mandatory\":true,\"kind\":\"installer\","
                + "\"files\":[{\"path\":\"setup.exe\",\"size\":5,\"sha256\":\"abc\"}]}";
        }

        /// <summary>
        /// The trust maps id root-test to the test root, which is the same id that Signed is given
        /// for certificates.
        /// </summary>
        private static ReleaseTrust TestTrust()
        {
            return new ReleaseTrust(new Dictionary<string, RSAParameters> { { "root-test", Root.ExportParameters(false) } });
        }

        /// <summary>
        /// Describes a device on legacy/x64/stable running 1.4.132, which is older than the 1.4.140
        /// in ReleaseDocument. Only the clock changes between tests.
        /// </summary>
        private static ReleaseContext Context(DateTime now)
        {
            return new ReleaseContext("legacy", "x64", "stable", "1.4.132", now);
        }

        [Fact]
        public void ReleaseSignedWithTestKeyIsAcceptedAndTamperedOneRefused()
        {
            // The production trust must stay unconfigured, which shows that the acceptance below
            // rests on the injected test root alone.
            Assert.False(ReleaseTrust.Production.IsConfigured);
            // The floors start at zero, so key epoch 2 and release seq 12 clear them.
            var state = new UpdateState(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), true, 0, 0);
            string error;
            KeyCertificate keys = ReleaseVerifier.VerifyKeyCertificate(Signed(Root, "root-test", KeysDocument(2)), TestTrust(), state, out error);
            Assert.NotNull(keys);
            // Accepting the certificate raises the stored epoch to the certificate's epoch.
            Assert.Equal(2, state.KeyEpoch);

            string blob = Signed(ReleaseKey, "rel-1", ReleaseDocument(12, "x64"));
            // This clock falls inside the release's issuedAt to notAfter window, which is why
            // Expired is false below.
            ReleaseDocument release = ReleaseVerifier.VerifyRelease(blob, keys, Context(new DateTime(2026, 1, 10, 0, 0, 0, DateTimeKind.Utc)), state, out error);
            Assert.NotNull(release);
            Assert.Equal("1.4.140", release.Version);
            Assert.Equal("abc", release.Files[0].Sha256);
            Assert.False(release.Expired);

            // The same signature over a changed document (another version) must not pass.
            var envelope = Json.ParseObject(blob);
            // Only the payload is replaced and the old signature is kept, so a refusal can come
            // only from the signature check.
            envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(ReleaseDocument(12, "x64").Replace("1.4.140", "6.6.6")));
            Assert.Null(ReleaseVerifier.VerifyRelease(Json.Serialize(envelope), keys, Context(DateTime.UtcNow), state, out error));
            // Checking the error text ties the refusal to the signature and not to the sequence
            // floor that the first acceptance may have raised.
            Assert.Contains("подпись", error);

            // A certificate signed by a key outside the trust is refused.
            Assert.Null(ReleaseVerifier.VerifyKeyCertificate(Signed(ReleaseKey, "root-test", KeysDocument(3)), TestTrust(), state, out error));
        }

        [Fact]
        public void FloorsRefuseRollbackAndOtherDevicesRelease()
        {
            // This state starts with floors of key epoch 5 and sequence 20.
            var state = new UpdateState(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), true, 5, 20);
            string error;
            // Epoch 4 is below the floor of 5, so a validly signed certificate is still refused.
            // Epoch 5 passes on the next line.
            Assert.Null(ReleaseVerifier.VerifyKeyCertificate(Signed(Root, "root-test", KeysDocument(4)), TestTrust(), state, out error));
            KeyCertificate keys = ReleaseVerifier.VerifyKeyCertificate(Signed(Root, "root-test", KeysDocument(5)), TestTrust(), state, out error);
            Assert.NotNull(keys);

            // Seq 19 is under the floor of 20 and counts as a rollback.
            Assert.Null(ReleaseVerifier.VerifyRelease(Signed(ReleaseKey, "rel-1", ReleaseDocument(19, "x64")), keys, Context(DateTime.UtcNow), state, out error));
            // The seq clears the floor, but arm64 does not match the context's x64.
            Assert.Null(ReleaseVerifier.VerifyRelease(Signed(ReleaseKey, "rel-1", ReleaseDocument(21, "arm64")), keys, Context(DateTime.UtcNow), state, out error));
            // Past notAfter on a trusted clock the release is still returned, marked expired.
            ReleaseDocument late = ReleaseVerifier.VerifyRelease(Signed(ReleaseKey, "rel-1", ReleaseDocument(21, "x64")), keys,
                Context(new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc)), state, out error);
            // The clock is past notAfter, but the release is returned with Expired set rather than
            // refused.
            Assert.True(late.Expired);
        }

        [Fact]
        public void UpdateStateKeepsFloorsAndDistrustsAGarbledFile()
        {
            // Neither the directory nor the file exists yet.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "update-state.json");
            // Loading a missing file gives a fresh state that is still trusted.
            UpdateState state = UpdateState.Load(path);
            Assert.True(state.IsTrusted);
            Assert.True(state.RaiseMinSeq(12));
            // The floor only rises, so 11 after 12 is refused.
            Assert.False(state.RaiseMinSeq(11));
            state.Save();
            // Reloading from disk shows the raised floor survived Save.
            Assert.Equal(12, UpdateState.Load(path).MinSeq);
            // This truncated JSON cannot be parsed.
            File.WriteAllText(path, "{\"keyEpoch\":");
            // A garbled file loads as an untrusted state and is not reset to zero floors.
            Assert.False(UpdateState.Load(path).IsTrusted);
        }

        [Fact]
        public void DownloadResumesFromThePartByItsPolicy()
        {
            // The partial download sits next to the target with .part appended.
            Assert.Equal(@"C:\u\setup.exe.part", ResumeDownloadPolicy.PartPathFor(@"C:\u\setup.exe"));
            // 1000 of 5000 bytes kept: ask for the rest, and take the total from the 206 answer.
            Assert.True(ResumeDownloadPolicy.ShouldResume(1000, 0));
            Assert.Equal(5000, ResumeDownloadPolicy.TotalFromContentRange("bytes 1000-4999/5000"));
            // With an unknown total the answer is 0.
            Assert.Equal(0, ResumeDownloadPolicy.TotalFromContentRange("bytes */*"));
            Assert.False(ResumeDownloadPolicy.MustRestartFile(206, 1000));
            // A server that ignores the range sends everything again: the part starts over.
            Assert.True(ResumeDownloadPolicy.MustRestartFile(200, 1000));
            // A part that is already complete needs no range request.
            Assert.True(ResumeDownloadPolicy.IsComplete(5000, 5000));
            Assert.False(ResumeDownloadPolicy.ShouldResume(5000, 5000));
            // A part longer than the expected size cannot be resumed.
            Assert.True(ResumeDownloadPolicy.ShouldDiscardPart(6000, 5000));
            // A 416 reply to the range request throws away the part.
            Assert.True(ResumeDownloadPolicy.MustRestartOnRangeRejected(416));
            Assert.False(ResumeDownloadPolicy.ShouldGiveUpResuming(1000, 1000, 1));
            // The first two arguments are the same here, and the third alone decides: 1 keeps
            // resuming and 2 gives up.
            Assert.True(ResumeDownloadPolicy.ShouldGiveUpResuming(1000, 1000, 2));
        }

        [Fact]
        public void DownloadRetriesTransportFailuresButRefreshesAManifestOn404()
        {
            Assert.True(UpdateDownloadPolicy.IsRetryableTransport(new IOException("cut")));
            Assert.True(UpdateDownloadPolicy.IsRetryableTransport(new System.Net.WebException("timeout", System.Net.WebExceptionStatus.Timeout)));
            // A fourth attempt is refused, so at most three retries are allowed for a null
            // failure.
            Assert.True(UpdateDownloadPolicy.ShouldRetry(3, null));
            Assert.False(UpdateDownloadPolicy.ShouldRetry(4, null));
            // A 404 on a file means the manifest's URL is stale, so a fresh manifest is fetched
            // instead of retrying.
            Assert.True(UpdateDownloadPolicy.ShouldRefreshManifest(System.Net.HttpStatusCode.NotFound));
            // This host differs from the backend base, yet it is accepted through the endpoint set
            // passed in.
            Assert.True(UpdateDownloadPolicy.IsTrustedDownloadUrl("https://sylevik.example/app/v1/update/blob/ab", "https://backend.example", BackendEndpoints.Instance));
            Assert.False(UpdateDownloadPolicy.IsTrustedDownloadUrl("https://evil.example/setup.exe", "https://backend.example", BackendEndpoints.Instance));
            // The backend host itself is refused over plain http, so the scheme is checked as well
            // as the host.
            Assert.False(UpdateDownloadPolicy.IsTrustedDownloadUrl("http://backend.example/setup.exe", "https://backend.example", BackendEndpoints.Instance));
        }

        [Fact]
        public void SilentInstallWaitsOutTheCooldownThenAsks()
        {
            DateTime now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            // The last attempt was for another version, so a recent attempt with count 2 does not
            // block this one.
            Assert.Equal(InstallerLaunch.Allow, UpdateRetryPolicy.ShouldLaunchInstaller("1.4.132", "1.4.140", "1.4.139", now.AddMinutes(-5), 2, now));
            // The same version was tried five minutes ago, so the launch is held back by the
            // cooldown.
            Assert.Equal(InstallerLaunch.SkipCooldown, UpdateRetryPolicy.ShouldLaunchInstaller("1.4.132", "1.4.140", "1.4.140", now.AddMinutes(-5), 1, now));
            // Seven hours later the cooldown has passed and one earlier attempt still allows a
            // launch.
            Assert.Equal(InstallerLaunch.Allow, UpdateRetryPolicy.ShouldLaunchInstaller("1.4.132", "1.4.140", "1.4.140", now.AddHours(-7), 1, now));
            // With three attempts made, the decision passes to the user even after the cooldown.
            Assert.Equal(InstallerLaunch.AskHuman, UpdateRetryPolicy.ShouldLaunchInstaller("1.4.132", "1.4.140", "1.4.140", now.AddHours(-7), 3, now));
            // A leading v still counts as the same version, so the count goes from 1 to 2. A
            // different version resets it to 1.
            Assert.Equal(2, UpdateRetryPolicy.NextAttemptCount("1.4.140", "v1.4.140", 1));
            Assert.Equal(1, UpdateRetryPolicy.NextAttemptCount("1.4.139", "1.4.140", 2));
        }

        [Fact]
        public void VersionsCompareAsSemver()
        {
            Assert.True(UpdateChecker.CompareSemver("1.4.140", "1.4.132") > 0);
            // A pre-release sorts below its release.
            Assert.True(UpdateChecker.CompareSemver("1.4.140-beta", "1.4.140") < 0);
            // A leading v is ignored and a missing patch reads as 0.
            Assert.Equal(0, UpdateChecker.CompareSemver("v1.4", "1.4.0"));
            Assert.Throws<FormatException>(() => UpdateChecker.CompareSemver("latest", "1.4.0"));
        }

        [Fact]
        public void InstallerHashIsCheckedInEitherCase()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            const string sha = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
            // The file holds abc and the digest matches it, so an uppercase expected hash still
            // passes: the comparison ignores case.
            Assert.True(UpdateChecker.VerifyFileSha256(path, sha.ToUpperInvariant()));
            Assert.False(UpdateChecker.VerifyFileSha256(path, sha.Replace('b', 'c')));
            // An empty expected hash never matches.
            Assert.False(UpdateChecker.VerifyFileSha256(path, ""));
            File.Delete(path);
        }
    
        [Fact]
        public void ManifestBodyDecidesWhetherAnUpdateIsOffered()
        {
            string body = "{\"version\":\"1.4.140\",\"url\":\"https://backend.example/app/v1/update/blob/ab\",\"sha256\":\"ab\",\"mandatory\":true,\"notes\":\"\",\"releasedAt\":\"2026-12-01T00:00:00Z\"}";
            // The stub answers with the manifest only when the query asks for channel stable. Any
            // other channel gets a 204 with no body.
            using (var server = new ListenerServer(seen => seen.PathAndQuery.Contains("channel=stable")
                ? ListenerServer.Json(200, body) : new ListenerServer.Reply { Status = 204 }))
            {
                var api = new TrialApi(server.BaseUrl, "hw1", "legacy/1.4.132");
                UpdateManifest manifest = api.GetUpdateManifest("legacy", "x64", "stable");
                // The request path shows that build, arch and channel are all sent as query
                // parameters, in that order.
                Assert.Equal("/app/v1/update/manifest?build=legacy&arch=x64&channel=stable", server.Requests[0].PathAndQuery);
                Assert.True(manifest.Mandatory);
                // 1.4.132 against the offered 1.4.140 counts as Available. The same check from
                // 1.4.140 later gives UpToDate.
                Assert.Equal(UpdateCheckOutcome.Available, UpdateNoticePolicy.Classify("1.4.132", manifest.Version));
                Assert.True(UpdateDownloadPolicy.IsTrustedDownloadUrl(manifest.Url, "https://backend.example", BackendEndpoints.Instance));
                // With both flags false, the menu title names the offered version.
                Assert.Equal("Обновить до 1.4.140", UpdateMenuPolicy.Title(manifest.Version, false, false));
                Assert.Equal(UpdateMenuAction.Downloading, UpdateMenuPolicy.Resolve(manifest.Version, false, true));
                Assert.Equal(UpdateCheckOutcome.UpToDate, UpdateNoticePolicy.Classify("1.4.140", manifest.Version));

                // Nothing published for this channel: no manifest, nothing offered.
                Assert.Null(api.GetUpdateManifest("legacy", "x64", "beta"));
                // With no version there is no badge.
                Assert.Null(UpdateMenuPolicy.BadgeText(null, false));
            }
        }

        [Fact]
        public void GuardTaskRemovalOffWindowsFailsItsFirstStepInsteadOfActivatingCom()
        {
            // On Windows this would delete the machine's real task.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return;
            // Activating the Task Scheduler coclass off Windows aborts the whole process.
            UpdateGuardRemoveResult result = UpdateGuardTask.RemoveIfPresent();
            Assert.Equal("update_guard delete_fail PlatformNotSupportedException", UpdateGuardTask.ResultLine(result, 0, "guard_start"));
        }
    }
}
