/* Stand-in for GetActiveWindow in Windows' user32.dll: the game here has no window, so there is
   none to own the dialog. */
void *GetActiveWindow(void)
{
    return 0;
}
