/* Stand-in for Windows' user32.dll under Mono: only PostQuitMessage, which MainForm calls.
   It has nothing to do, since Application.Run already ends when the main form closes. */
int PostQuitMessage(int nExitCode)
{
    return 0;
}
