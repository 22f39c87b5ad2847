/* user32 대역: 이 PC에 없는 Windows 창 관리자가 보여 주는 깨똑 창 목록.
   TALK_WINDOWS 변수가 가리키는 텍스트 파일의 한 줄이 창 하나입니다: 클래스<탭>제목<탭>소유자 줄 번호(없으면 0).
   창 핸들은 줄 번호이고, 첫 줄이 맨 앞 창입니다. 호출마다 파일을 새로 읽고, 파일이 없으면 창도 없습니다.
   AutoRouter가 가져다 쓰는 함수만 있습니다. Mono는 CharSet.Auto를 UTF-8로 넘기고 ...A 이름에 연결합니다. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char line[1024], *cls, *title; long owner; } Window;
typedef int (*EnumProc)(void *hWnd, void *lParam);
static Window windows[256];

static int load(void) {
    const char *path = getenv("TALK_WINDOWS");
    FILE *f = path ? fopen(path, "r") : NULL;
    int n = 0;
    if (!f) return 0;
    while (n < 256 && fgets(windows[n].line, sizeof windows[n].line, f)) {
        Window *w = &windows[n];
        char *owner;
        w->line[strcspn(w->line, "\r\n")] = 0;
        w->cls = w->line; w->title = strchr(w->line, '\t');
        if (!w->title) continue;
        *w->title++ = 0; owner = strchr(w->title, '\t');
        if (owner) *owner++ = 0;
        w->owner = owner ? atol(owner) : 0; n++;
    }
    fclose(f);
    return n;
}
static Window *find(void *hWnd) { long h = (long)hWnd; return h >= 1 && h <= load() ? &windows[h - 1] : NULL; }
static int copy(char *to, int max, const char *from) { if (max <= 0) return 0; snprintf(to, max, "%s", from); return (int)strlen(to); }

int EnumWindows(EnumProc proc, void *lParam) { long n = load(); for (long h = 1; h <= n && proc((void *)h, lParam); h++) ; return 1; }
int IsWindowVisible(void *hWnd) { return find(hWnd) != NULL; }
int GetClassNameA(void *hWnd, char *text, int max) { Window *w = find(hWnd); return w ? copy(text, max, w->cls) : 0; }
int GetWindowTextA(void *hWnd, char *text, int max) { Window *w = find(hWnd); return w ? copy(text, max, w->title) : 0; }
void *GetWindow(void *hWnd, unsigned cmd) { Window *w = find(hWnd); return w && cmd == 4 ? (void *)w->owner : NULL; }
void *GetForegroundWindow(void) { return load() > 0 ? (void *)1L : NULL; }
