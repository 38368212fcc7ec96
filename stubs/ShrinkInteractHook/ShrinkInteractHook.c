/*
 * Stand-in for ShrinkInteractHook.dll, the native hook of the shrink box's mouse interaction (not in
 * the repo): InstallHook sets a message hook on the given thread and returns its handle, which the
 * program removes with UnhookWindowsHookEx.
 *
 * While the mouse is over a shrink box, the program posts WINDOWTOP_WM_SEND_TARGET_HWND to the
 * hooked thread with the shrunk window in lParam, and with 0 when the mouse leaves the box. The
 * shrunk window sits off-screen while the box forwards the mouse to it, so while a target is set
 * the hook drops the mouse-leave messages that the system sends to it or to its child windows;
 * when the target is cleared, the windows that lost a mouse-leave get it then.
 */
#include <windows.h>

#define MAX_HELD_LEAVES 16

static HINSTANCE module;
static UINT sendTargetMessage;
static volatile HWND target;
static HWND heldLeaves[MAX_HELD_LEAVES];
static UINT heldLeaveMessages[MAX_HELD_LEAVES];
static int heldLeaveCount;

static void HoldLeave(HWND hwnd, UINT message)
{
    int i;
    for (i = 0; i < heldLeaveCount; i++)
    {
        if (heldLeaves[i] == hwnd && heldLeaveMessages[i] == message)
        {
            return;
        }
    }
    if (heldLeaveCount < MAX_HELD_LEAVES)
    {
        heldLeaves[heldLeaveCount] = hwnd;
        heldLeaveMessages[heldLeaveCount] = message;
        heldLeaveCount++;
    }
}

static void ReleaseLeaves(void)
{
    int i;
    for (i = 0; i < heldLeaveCount; i++)
    {
        if (IsWindow(heldLeaves[i]))
        {
            PostMessageW(heldLeaves[i], heldLeaveMessages[i], 0, 0);
        }
    }
    heldLeaveCount = 0;
}

static LRESULT CALLBACK GetMsgProc(int code, WPARAM wParam, LPARAM lParam)
{
    if (code == HC_ACTION && wParam == PM_REMOVE)
    {
        MSG *msg = (MSG *)lParam;

        if (sendTargetMessage == 0)
        {
            sendTargetMessage = RegisterWindowMessageW(L"WINDOWTOP_WM_SEND_TARGET_HWND");
        }

        if (msg->hwnd == NULL && msg->message == sendTargetMessage)
        {
            target = (HWND)msg->lParam;
            if (target == NULL)
            {
                ReleaseLeaves();
            }
            msg->message = WM_NULL;
        }
        else if ((msg->message == WM_MOUSELEAVE || msg->message == WM_NCMOUSELEAVE) && target != NULL
                 && msg->hwnd != NULL && GetAncestor(msg->hwnd, GA_ROOT) == target)
        {
            HoldLeave(msg->hwnd, msg->message);
            msg->message = WM_NULL;
        }
    }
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
