/*
 * Stand-in for Windows' user32.dll under Mono (built as libuser32.dll.so, found through
 * LD_LIBRARY_PATH). Only SendMessageW, which CompactUsageForm calls: the message is delivered to
 * the window through Mono's own System.Windows.Forms.XplatUI.SendMessage, so it reaches the
 * control's WndProc, and the window's result is returned.
 */
#include <stdint.h>
#include <mono/jit/jit.h>
#include <mono/metadata/debug-helpers.h>
#include <mono/metadata/object.h>

intptr_t SendMessageW(intptr_t window, uint32_t message, intptr_t wparam, intptr_t lparam)
{
    static MonoMethod *send;
    if (!send) {
        MonoImage *forms = mono_image_loaded("System.Windows.Forms");
        MonoMethodDesc *desc = mono_method_desc_new(
            "System.Windows.Forms.XplatUI:SendMessage(intptr,System.Windows.Forms.Msg,intptr,intptr)", 1);
        send = forms ? mono_method_desc_search_in_image(desc, forms) : NULL;
        mono_method_desc_free(desc);
        if (!send)
            return 0;
    }
    int32_t msg = (int32_t)message;
    void *args[] = { &window, &msg, &wparam, &lparam };
    MonoObject *result = mono_runtime_invoke(send, NULL, args, NULL);
    return result ? *(intptr_t *)mono_object_unbox(result) : 0;
}
