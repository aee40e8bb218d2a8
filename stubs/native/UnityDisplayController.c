/* Stand-in of the native UnityDisplayController plug-in (not its maker's code): no windows to hide, it says what it was asked. */
#include <stdio.h>

void HideSecondDisplayWindow(void)
{
    printf("UnityDisplayController: HideSecondDisplayWindow\n");
    fflush(stdout);
}

void ShowAllDisplays(void)
{
    printf("UnityDisplayController: ShowAllDisplays\n");
    fflush(stdout);
}
