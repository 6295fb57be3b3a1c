/* WebView2 stand-in (stubs/webview2), the loader that ships as WebView2Loader.dll beside the
 * desktop. The stand-in Core assembly asks it for the browser version, as the real loader is asked;
 * there is no browser behind it. */
static const char version[] = "stand-in";

int GetAvailableCoreWebView2BrowserVersionString(const void *browserExecutableFolder, const char **versionInfo)
{
    (void)browserExecutableFolder;
    *versionInfo = version;
    return 0;
}
