/*
 * The rules the PNAgent store's jobs rest on: description parsing, icon decoding (raw 32-bit and
 * legacy), the server's error ids mapped to their failures, and config parsing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using AuthManagerExample;
using Dazzle.PNAgent.Icons;
using Dazzle.PNAgent.LegacyImage;
using Dazzle.PNAgent.Parsing;
using Xunit;

namespace Tests.PNAgent
{
    public class PNAgentRuleTests
    {
        [Fact]
        public void DescriptionSplitsAtKeywordsIntoKeywordsAndProperties()
        {
            // The text before "KEYWORDS:" becomes the cleaned description. The rest splits at
            // spaces into bare keywords and name=value properties; quotes keep a space inside a
            // value and are removed from it, and an empty value is kept, as in "x=".
            ParsedDescription parsed = new DescriptionParser().ParseDescription("Edit files KEYWORDS:Featured mandatory Mode=\"a b\" x= ");
            Assert.Equal("Edit files", parsed.CleanedDescription);
            Assert.Equal(new[] { "Featured", "mandatory" }, parsed.Keywords);
            Assert.Equal(new[] { "a b" }, parsed.Properties.GetPropertyValues("Mode"));
            // The combined string lists the keywords, then the properties, each ended by ";".
            Assert.Equal("Featured;mandatory;Mode=a b;x=;", parsed.KeywordAndPropertyString);

            // Only the upper-case "KEYWORDS:" marks the split. In lower case the text stays whole
            // and Keywords is null.
            parsed = new DescriptionParser().ParseDescription("Plain text keywords:lower");
            Assert.Equal("Plain text keywords:lower", parsed.CleanedDescription);
            Assert.Null(parsed.Keywords);
        }

        [Fact]
        public void RawIconIsMaskThenBgraPixelsRowsTopDown()
        {
            // The icon is 64 mask bytes, with the first bit set, followed by 256 pixels of 4 bytes
            // and one trailing byte. Pixel 0 is all zero, the rest of the first 16 pixels share
            // one color, and every later pixel has another.
            List<byte> bytes = new List<byte>(new byte[64]);
            bytes[0] = 0x80;
            for (int i = 0; i < 256; i++)
            {
                bytes.AddRange(i == 0 ? new byte[] { 0, 0, 0, 0 } : i < 16 ? new byte[] { 50, 100, 200, 255 } : new byte[] { 30, 20, 10, 255 });
            }
            bytes.Add(0);
            string encoded = Convert.ToBase64String(bytes.ToArray());
            // GenBitmap and _GenBitmap must agree on every check.
            foreach (Bitmap icon in new[] { IconWriter.GenBitmap(encoded, 16, 32), IconWriter._GenBitmap(encoded, 16, 32) })
            using (icon)
            {
                // The set mask bit leaves pixel (0,0) transparent.
                Assert.Equal(0, icon.GetPixel(0, 0).A);
                // The bytes 50, 100, 200, 255, read as blue, green, red and alpha, give ARGB 255,
                // 200, 100, 50. Finding them at y=0, and the later bytes at y=15, shows that rows
                // run from the top down.
                Assert.Equal(Color.FromArgb(255, 200, 100, 50).ToArgb(), icon.GetPixel(5, 0).ToArgb());
                Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), icon.GetPixel(5, 15).ToArgb());
            }
            Assert.ThrowsAny<Exception>(() => IconWriter.SaveMultipleIcons(new MemoryStream(), new IconWriter.IconInfo(new string('A', 256), 16, 4, "raw")));
        }

        [Fact]
        public void LegacyIconIsMaskThenPaletteNibblesEvenPixelFirst()
        {
            // A 32x32 image: 128 mask bytes (1024 bits), then 512 bytes of 4-bit palette indexes,
            // two pixels per byte.
            byte[] bytes = new byte[640];
            bytes[0] = 0x80;
            bytes[128] = 0x09;
            bytes[129] = 0xC0;
            bytes[128 + (32 * 31 + 4) / 2] = 0x0E;
            // Each byte becomes two letters, 'A' plus the high nibble and then 'A' plus the low
            // nibble, so 0x09 gives "AJ".
            string text = string.Concat(bytes.Select(b => new string(new[] { (char)('A' + (b >> 4)), (char)('A' + (b & 15)) })));
            using (Bitmap icon = ImgConverter.ConvertImage(text))
            {
                // Pixel 0 has index 0 but is transparent through its mask bit.
                Assert.Equal(0, icon.GetPixel(0, 0).A);
                // Byte 128 (0x09) holds pixels 0 and 1. The even pixel takes the high nibble 0 and
                // pixel 1 the low nibble 9, which the test expects as red. Byte 129 (0xC0) puts
                // index 12 on pixel 2.
                Assert.Equal(Color.Red.ToArgb(), icon.GetPixel(1, 0).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), icon.GetPixel(2, 0).ToArgb());
                // Pixel (4,31) is at byte 128 + (32*31+4)/2 = 626, so 0x0E gives pixel 4 index 0
                // and pixel 5 index 14. Pixel 4 has no mask bit, so index 0 shows as black there.
                Assert.Equal(Color.Cyan.ToArgb(), icon.GetPixel(5, 31).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), icon.GetPixel(4, 31).ToArgb());
            }
        }

        [Fact]
        public void ServersErrorIdsShowTheirFailureAndTheLogonIsAskedAgain()
        {
            // Each case holds a user name, the state the server gives that user, and the expected
            // message. The first name is left out of the server's users by Skip(1), so it gets the
            // wrong-password failure.
            string[][] cases =
            {
                new[] { "nobody", "", "The user name or password is incorrect." },
                new[] { "locked", "locked", "Your account is locked." },
                new[] { "disabled", "disabled", "Your account is disabled." },
                new[] { "expired", "expired", "Your account has expired." },
                new[] { "hours", "logonhours", "You cannot log on at this time." },
                new[] { "mustchange", "mustchange", "Your password has expired and cannot be changed here." }
            };
            string data = Path.GetTempFileName();
            File.WriteAllText(data, "<PNAgentServer><Config logonMethod=\"prompt\" startMenuDisplay=\"false\" desktopDisplay=\"false\"/><Users>"
                + string.Concat(cases.Skip(1).Select(c => "<User name=\"" + c[0] + "\" password=\"pw\" state=\"" + c[1] + "\"/>"))
                + "</Users><Applications/></PNAgentServer>");
            using (PNAgentRun run = new PNAgentRun(data))
            {
                // The input gives each case's name and pw in order, so the logon is asked again
                // after each failure and one -add runs through all six cases. Nothing is listed
                // after the first output line.
                Assert.Empty(run.SelfService(0, string.Concat(cases.Select(c => c[0] + "\npw\n")), "-add", "S", run.Url, "-list").Skip(1));
                int at = 0;
                foreach (string[] c in cases)
                {
                    // Searching from the previous match's position requires the messages to appear
                    // in the order of the cases.
                    at = run.Error.IndexOf("Hand) Obrotro Receiver: " + c[2], at);
                    Assert.True(at >= 0, c[0] + ": " + run.Error);
                }
            }
        }

        /// <summary>A config whose locations name another host.</summary>
        private static string Config(string logon, string startMenu)
        {
            // The reserved .invalid name never resolves, so a request that reaches the loopback
            // server shows its host and port were taken from the config URL.
            const string location = "http://elsewhere.invalid:9/pna/enum";
            // logon and startMenu are spliced in as raw XML fragments, and the desktop display is
            // always enabled.
            return "<PNAgent_Configuration><Request><Enumeration><Location>" + location + "</Location></Enumeration><Resource><Location>"
                + location + "</Location></Resource></Request>" + logon + "<FolderDisplay>" + startMenu
                + "<DesktopDisplay><Enabled>true</Enabled></DesktopDisplay></FolderDisplay></PNAgent_Configuration>";
        }

        [Fact]
        public void ConfigWithoutLogonOrADisplayFlagIsNoPNAgentServer()
        {
            const string logon = "<Logon><LogonMethod>prompt</LogonMethod></Logon>";
            const string startMenu = "<StartMenuDisplay><Enabled>false</Enabled></StartMenuDisplay>";
            Dictionary<string, string> configs = new Dictionary<string, string>
            {
                { "/nologon.xml", Config("", startMenu) },
                { "/noflag.xml", Config(logon, "<StartMenuDisplay/>") },
                { "/good.xml", Config(logon, startMenu) }
            };
            // Serves each config by its path; any other path makes the handler throw
            // KeyNotFoundException.
            using (LoopbackServer server = new LoopbackServer(context =>
            {
                byte[] body = Encoding.UTF8.GetBytes(configs[context.Request.Url.AbsolutePath]);
                context.Response.OutputStream.Write(body, 0, body.Length);
            }))
            using (PNAgentRun run = new PNAgentRun(startServer: false))
            {
                // A config without a Logon element, or with a start menu display that lacks
                // Enabled, is refused: the run exits 1 and prints nothing for either store.
                Assert.Empty(run.SelfService(1, "", "-add", "A", server.BaseUrl + "nologon.xml", "-add", "B", server.BaseUrl + "noflag.xml"));
                Assert.Equal(new[] { "added d" }, run.SelfService(0, "", "-add", "D", server.BaseUrl + "good.xml"));
            }
        }

        [Fact]
        public void ConfigsLocationsTakeTheConfigUrlsAddressAndItsDisplaySettingsGoToTheStore()
        {
            List<string> posts = new List<string>();
            string config = Config("<Logon><LogonMethod>prompt</LogonMethod></Logon>",
                "<StartMenuDisplay><Enabled>true</Enabled><RootFolder>Startup\\Apps</RootFolder></StartMenuDisplay>");
            using (LoopbackServer server = new LoopbackServer(context =>
            {
                posts.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                // A GET gets the config, and each POST gets an empty application list, so -list
                // prints only the added line.
                byte[] body = Encoding.UTF8.GetBytes(context.Request.HttpMethod == "GET" ? config : "<NFuseProtocol><AppDataSet/></NFuseProtocol>");
                context.Response.OutputStream.Write(body, 0, body.Length);
            }))
            using (PNAgentRun run = new PNAgentRun(startServer: false))
            {
                Assert.Equal(new[] { "added s" }, run.SelfService(0, "", "-add", "S", server.BaseUrl + "config.xml", "-list"));
                // The enumeration request arrives here, at the config URL's host and port, with
                // the config's path.
                Assert.Contains("POST /pna/enum", posts);
                string properties = @"Software\Obrotro\Dazzle\Sites\s\Properties";
                // The display flags reach the store's Properties key as strings, but the start
                // menu's RootFolder is not stored as StartMenuDir.
                Assert.Equal(new[] { "true", null, "true" }, new[] { run.RegistryValue(properties, "PutShortcutsInStartMenu"),
                    run.RegistryValue(properties, "StartMenuDir"), run.RegistryValue(properties, "PutShortcutsOnDesktop") });
            }
        }

        /// <summary>
        /// Adds the store S of a loopback server with config and launches Calc: the server answers the first unavailable
        /// POSTs ResourceUnavailable (no Retry-After), then Calc's ICA file, which the engine must get.
        /// </summary>
        private static void LaunchesCalc(string config, int unavailable)
        {
            using (LoopbackServer server = new LoopbackServer(context =>
            {
                // unavailable is captured by the handler and counted across requests. The
                // post-decrement means exactly the first `unavailable` POSTs get 503 and the error
                // id, and later ones go through.
                if (context.Request.HttpMethod == "POST" && unavailable-- > 0)
                {
                    context.Response.StatusCode = 503;
                    context.Response.Headers["DPErrorId"] = "ResourceUnavailable";
                }
                // A refused POST still carries a body, and a GET always gets the config.
                byte[] body = Encoding.UTF8.GetBytes(context.Request.HttpMethod == "GET" ? config : "[Calc]\r\nAddress=127.0.0.1:1494\r\nInitialProgram=#Calc\r\n");
                context.Response.OutputStream.Write(body, 0, body.Length);
            }))
            using (PNAgentRun run = new PNAgentRun(startServer: false))
            {
                run.SetRegistryValues("CurrentUser", @"Software\Obrotro\Dazzle", "ObrotroICAPath", Tests.Launcher.LaunchJobTests.Record(run.HomeFile("bin", "wfica")),
                    "SupportWorkspaceControl", 0);
                run.SelfService(0, "", "-add", "S", server.BaseUrl + "config.xml", "-launch", "-s", "s", "-ica", "Calc");
                Assert.Contains("InitialProgram=#Calc", Assert.Single(run.Records()));
            }
        }

        [Fact]
        public void LaunchIsAskedForAgainWhenTheResourceIsUnavailableWithoutRetryAfter()
        {
            // One ResourceUnavailable without Retry-After: the launch asks again and still ends
            // with Calc's file.
            LaunchesCalc(Config("<Logon><LogonMethod>prompt</LogonMethod></Logon>", "<StartMenuDisplay><Enabled>false</Enabled></StartMenuDisplay>"), 1);
        }

        [Fact]
        public void SmartcardOnlySiteLaunchesWithTheIcaFileFromItsSmartcardLocation()
        {
            // The config has only a smartcard resource location, on another host, with no
            // enumeration location and a smartcard logon. The launch still reaches the loopback
            // server and gets Calc's file.
            LaunchesCalc("<PNAgent_Configuration><Request><Resource><Smartcard_Location>http://x/pna/launch</Smartcard_Location></Resource></Request>"
                + "<Logon><LogonMethod>smartcard_prompt</LogonMethod></Logon><FolderDisplay><StartMenuDisplay><Enabled>false</Enabled></StartMenuDisplay>"
                + "<DesktopDisplay><Enabled>false</Enabled></DesktopDisplay></FolderDisplay></PNAgent_Configuration>", 0);
        }
    }
}
