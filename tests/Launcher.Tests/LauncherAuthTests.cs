/*
 * Checks that requests from the launched form's web view to the game URI carry a header holding
 * LauncherAuth.SignBytes of that URI's UTF-8 bytes, and that a request to another host gets no
 * such header. The last test checks that inputs one byte apart sign differently.
 */
using System.Text;
using App.Strings;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace Launcher.Tests;

public class LauncherAuthTests
{
    [Fact]
    public void GameRequestsCarryTheSignatureOfTheirUriAndOthersNone()
    {
        using var launched = new LaunchedForm();
        CoreWebView2WebResourceRequest request = null;
        launched.Web.WebResourceRequested += (_, e) => request = e.Request;
        launched.Send(StringTable.GetString30(), StringTable.GetString34(), StringTable.GetString31(), "web-game");
        // The request arrives asynchronously, so the test waits until the handler has stored one
        // before reading its URI and headers.
        LaunchedForm.PumpUntil(() => request != null);
        Assert.Equal("https://game.example/play/", request.Uri);
        Assert.Equal(LauncherAuth.SignBytes(Encoding.UTF8.GetBytes(request.Uri)), request.Headers.GetHeader(StringTable.GetString142()));

        // A request to a different host is raised by hand through the same event, so the form's
        // own handler runs on it and must leave the signature header unset.
        var foreign = new CoreWebView2WebResourceRequestedEventArgs { Request = new() { Uri = "https://other.example/" } };
        launched.Web.Raise("WebResourceRequested", foreign);
        Assert.False(foreign.Request.Headers.Contains(StringTable.GetString142()));
    }

    [Fact]
    public void SignaturesDifferForBytesThatDifferInOneByte() =>
        Assert.NotEqual(LauncherAuth.SignBytes([1, 2, 3]), LauncherAuth.SignBytes([1, 2, 4]));
}
