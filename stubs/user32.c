/* Stand-in for user32.dll's ShowWindow under Mono: it finds the Windows Forms control that owns
   the handle through Mono's embedding API and shows it. */
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/debug-helpers.h>
#include <mono/metadata/threads.h>

static MonoMethod *find(const char *name)
{
    MonoMethodDesc *desc = mono_method_desc_new(name, 1);
    MonoMethod *method = mono_method_desc_search_in_image(desc, mono_image_loaded("System.Windows.Forms"));
    mono_method_desc_free(desc);
    return method;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
    mono_thread_attach(mono_get_root_domain());
    void *args[1] = { &hWnd };
    MonoObject *control = mono_runtime_invoke(find("System.Windows.Forms.Control:FromHandle(intptr)"), NULL, args, NULL);
    if (control == NULL)
        return 0;
    mono_runtime_invoke(find("System.Windows.Forms.Control:Show()"), control, NULL, NULL);
    return 1;
}
