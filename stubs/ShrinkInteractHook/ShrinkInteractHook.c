/*
 * Stand-in for ShrinkInteractHook.dll, the native hook of the shrink box's mouse interaction (not in
 * the repo): InstallHook sets a pass-through message hook on the given thread and returns its
 * handle, which the program removes with UnhookWindowsHookEx.
 */
#include <windows.h>

static HINSTANCE module;

static LRESULT CALLBACK GetMsgProc(int code, WPARAM wParam, LPARAM lParam)
{
    return CallNextHookEx(NULL, code, wParam, lParam);
}

__declspec(dllexport) HHOOK __stdcall InstallHook(DWORD threadId)
{
    return SetWindowsHookExW(WH_GETMESSAGE, GetMsgProc, module, threadId);
}

BOOL WINAPI DllMain(HINSTANCE instance, DWORD reason, LPVOID reserved)
{
    if (reason == DLL_PROCESS_ATTACH)
    {
        module = instance;
    }
    return TRUE;
}
