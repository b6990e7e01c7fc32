/* Stand-in for the touch keyboard's part of Windows' user32.dll (Mono loads it as libuser32.so).
   The stand-in keyboard is open while the file touch-keyboard.open is in the working folder:
   FindWindow then finds "IPTip_Main_Window", and WM_SYSCOMMAND with SC_CLOSE posted to it
   closes the keyboard, removing the file. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

static const char keyboard[] = "touch-keyboard.open";

void *FindWindowW(const unsigned short *class_name, const unsigned short *window_name)
{
    const char *wanted = "IPTip_Main_Window";
    for (; *wanted; wanted++, class_name++)
        if (*class_name != (unsigned short)*wanted) return NULL;
    return *class_name == 0 && access(keyboard, F_OK) == 0 ? (void *)keyboard : NULL;
}

int PostMessage(void *window, unsigned int message, intptr_t w_param, intptr_t l_param)
{
    if (window != keyboard || message != 0x0112 || w_param != 0xF060 || unlink(keyboard) != 0) return 0;
    fputs("touch keyboard closed\n", stderr);
    return 1;
}
