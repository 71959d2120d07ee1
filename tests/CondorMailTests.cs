/*
 * Tests condor_mail end to end. Each test starts it as a dotnet process with piped standard input,
 * then checks its exit code, its standard error and the message an SMTP server on port 25
 * receives. Run builds a new server and store on every call, so each test sees only its own
 * message. Error cases pass serve as false, so no server listens and the returned mail stays
 * empty.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

public class CondorMailTests
{
  // Keeps the raw text of the last message the test server was given.
  class Store : MessageStore
  {
    /// <summary>
    /// Stays empty until SaveAsync runs, so Run returns "" when nothing was delivered.
    /// </summary>
    public string Raw = "";

    public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
      // The body is decoded as ASCII with no further decoding, so tests match the quoted-printable
      // text as sent.
      Raw = Encoding.ASCII.GetString(buffer.ToArray());
      return Task.FromResult(SmtpResponse.Ok);
    }
  }

  // Runs condor_mail with the given arguments and standard input, with an SMTP server on port 25 when serve is set.
  static (int code, string error, string mail) Run(string args, string input, bool serve = true, string user = null)
  {
    var store = new Store();
    var services = new ServiceProvider();
    services.Add(store);
    var server = new SmtpServer.SmtpServer(new SmtpServerOptionsBuilder().Port(25).Build(), services);
    // The server starts before condor_mail runs. When serve is false, a completed task lets the
    // later Wait return at once.
    var serving = serve ? server.StartAsync(CancellationToken.None) : Task.CompletedTask;
    var start = new ProcessStartInfo("dotnet", "condor_mail.dll " + args) { RedirectStandardInput = true, RedirectStandardError = true };
    if (user != null) start.Environment["CONDOR_MAIL_USER"] = user;
    using var process = Process.Start(start);
    process.StandardInput.Write(input);
    // Closing the input ends the body that condor_mail reads.
    process.StandardInput.Close();
    // Standard error is read to the end before WaitForExit, so a full pipe cannot stall the child.
    string error = process.StandardError.ReadToEnd();
    process.WaitForExit();
    // The server is stopped and awaited before store.Raw is read.
    server.Shutdown();
    serving.Wait();
    return (process.ExitCode, error, store.Raw);
  }

  [Fact]
  public void SendsBodyToEveryRecipient()
  {
    var (code, _, mail) = Run("-f condor@pool.example -s \"Job 7 done\" -relay localhost bob@example.com carol@example.org", "line one\nline two\n");
    Assert.Equal(0, code);
    Assert.Contains("From: condor@pool.example\r\n", mail);
    Assert.Contains("To: bob@example.com, carol@example.org\r\n", mail);
    Assert.Contains("Subject: Job 7 done\r\n", mail);
    // The body arrives quoted-printable, each line feed as =0A.
    Assert.EndsWith("\r\n\r\nline one=0Aline two=0A\r\n", mail);
  }

  [Theory]
  [InlineData("alice")]
  [InlineData("")]
  public void DefaultSenderIsUserAtHost(string user)
  {
    var (code, _, mail) = Run("bob@example.com", "hi", user: user);
    Assert.Equal(0, code);
    // An empty CONDOR_MAIL_USER falls back to the login name.
    Assert.Contains("From: " + (user.Length > 0 ? user : Environment.UserName) + "@" + Dns.GetHostName() + "\r\n", mail);
  }

  [Theory]
  [InlineData("", 2)]
  [InlineData("-s", 1)]
  [InlineData("not-an-address", 1)]
  [InlineData("bob@example.com", 3)]
  public void ErrorsExitWithUsage(string args, int expected)
  {
    // No arguments gives exit code 2, and a missing -s value or a bad address gives 1. A valid
    // recipient with no server listening gives 3.
    var (code, error, _) = Run(args, "hi", serve: false);
    Assert.Equal(expected, code);
    Assert.StartsWith("error: ", error);
    Assert.Contains("usage: condor_mail [-f from]", error);
  }
}
