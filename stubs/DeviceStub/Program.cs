// Stand-in for the device that DgUpdater updates, which is not here: a Telnet login and
// command prompt on 127.0.0.1:23 and an FTP server (FubarDev.FtpServer) on 127.0.0.1:21
// whose root <folder> holds rd0/. A written part is copied into <folder>/written/.
// Usage: DeviceStub <folder> [APP1|APP2|ng]
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;

string root = Path.GetFullPath(args[0]);
string nextApp = args.Length > 1 ? args[1] : "APP1";
string rd0 = Directory.CreateDirectory(Path.Combine(root, "rd0")).FullName;
string written = Directory.CreateDirectory(Path.Combine(root, "written")).FullName;

var services = new ServiceCollection();
services.Configure<DotNetFileSystemOptions>(options => options.RootPath = root);
services.Configure<FtpServerOptions>(options => { options.ServerAddress = "127.0.0.1"; options.Port = 21; });
services.AddFtpServer(builder => builder.UseDotNetFileSystem());
services.AddSingleton<IMembershipProvider, AnyLogin>();
using var provider = services.BuildServiceProvider();
await provider.GetRequiredService<IFtpServerHost>().StartAsync(CancellationToken.None);

var telnet = new TcpListener(IPAddress.Loopback, 23);
telnet.Start();
Console.WriteLine("ready: " + root);
while (true)
{
    using var client = await telnet.AcceptTcpClientAsync();
    try
    {
        Serve(client.GetStream());
    }
    catch (IOException e)
    {
        Console.WriteLine("telnet: " + e.Message);
    }
}

void Serve(NetworkStream stream)
{
    stream.Write(new byte[] { 0xff, 0xfd, 0x18, 0xff, 0xfd, 0x1f }); // IAC DO TERMINAL-TYPE, IAC DO NAWS
    stream.ReadExactly(new byte[15]); // the client's options
    // IAC WILL SUPPRESS-GO-AHEAD, IAC WILL ECHO, the banner and the login prompt, at once
    stream.Write([0xff, 0xfb, 0x03, 0xff, 0xfb, 0x01, .. Encoding.ASCII.GetBytes("Device stand-in\r\nlogin: ")]);
    string? id = ReadLine(stream);
    Send(stream, "pass: ");
    string? password = ReadLine(stream);
    Console.WriteLine("login " + id + " " + password);
    Send(stream, "> ");
    for (string? command; (command = ReadLine(stream)) != null;)
    {
        Send(stream, Answer(command.Split(' ')) + "> ");
    }
}

string Answer(string[] command)
{
    if (command.Length == 1 && command[0] == "get_next_application")
    {
        return nextApp;
    }
    string? part = Directory.GetFiles(rd0).FirstOrDefault();
    if (command.Length != 2 || command[0] != "upgrade_monitor_system" || part == null)
    {
        return "ng";
    }
    string name = Path.GetFileName(part);
    File.Copy(part, Path.Combine(written, name), true);
    Console.WriteLine("write usage " + command[1] + " " + name);
    return "ok";
}

static void Send(Stream stream, string text) => stream.Write(Encoding.ASCII.GetBytes(text));

// A line ends with CR; a NUL or LF around it is dropped. Null when the client has gone.
static string? ReadLine(Stream stream)
{
    var line = new StringBuilder();
    for (int b; (b = stream.ReadByte()) != '\r';)
    {
        if (b < 0)
        {
            return null;
        }
        if (b != 0 && b != '\n')
        {
            line.Append((char)b);
        }
    }
    return line.ToString();
}

// Accepts the login it is given.
class AnyLogin : IMembershipProvider
{
    public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
    {
        Console.WriteLine("ftp login " + username);
        var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, username) }, "stand-in"));
        return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, user));
    }
}
