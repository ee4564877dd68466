/*
 * Starts the program through Window and checks that, with the default environment, the home page
 * leaves the form full screen with its status label hidden. It then starts the program with a
 * session the server refuses, an empty session, a malformed installation ID and an empty service
 * PID, and checks the text each case shows and that the program thread ends where expected.
 */
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void HomePageLoadsFullScreenWithTheSession()
    {
        Window window = new Window();
        try
        {
            window.Loaded("index.html");
            Assert.True(window.FullScreen);
            Assert.False(window.Get<Label>("status").Visible);
        }
        finally
        {
            window.Close();
        }
    }

    [Fact]
    public void StartFailuresAreShown()
    {
        Window window = new Window(session: "wrong");
        Label status = window.Get<Label>("status");
        // Service.Serve answers 403 unless the request's echo_jp_window cookie equals
        // Window.Session, so with this session the page cannot load and the label text moves off
        // its initial "ECHO".
        Window.Until(() => status.Text != "ECHO");
        Assert.Equal("ECHO を読み込めませんでした。アプリを再起動してください。", status.Text);
        Assert.Same(status, window.Form.Controls[0]);
        window.Close();

        window = new Window(session: "");
        Assert.Contains("ECHO session is missing.", Window.Answer("OK"));
        Assert.True(window.Ended());

        window = new Window(installation: "not-an-id");
        Assert.StartsWith("ECHO: デスクトップ画面を起動できません。", Window.Answer("OK"));
        Assert.True(window.Ended());

        window = new Window(service: "");
        Assert.StartsWith("ECHO: ", Window.Answer("OK"));
        Assert.True(window.Ended());
    }
}
