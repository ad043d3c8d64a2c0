/* Stand-in for Windows' gdi32.dll: only GetDeviceCaps, which the plug-in calls.
   Every device context here is a display, so TECHNOLOGY (index 2) answers DT_RASDISPLAY (1). */
int GetDeviceCaps(void *hdc, int index)
{
    return index == 2 ? 1 : 0;
}
