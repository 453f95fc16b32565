/* Stand-in for the Windows Screen Saver Settings dialog's preview: makes a 152x112 X window,
 * starts the saver command given with "/p <window id>" added, keeps the window for the given
 * number of seconds, reports the size of the window the saver put into it, then destroys it and
 * reports whether the saver ended by itself.
 * Use: previewhost SECONDS COMMAND [ARGS...]; exits 0 when the saver ended within 5 s. */
#include <X11/Xlib.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    Display *dpy = XOpenDisplay(NULL);
    if (argc < 3 || !dpy) { fprintf(stderr, "use: previewhost SECONDS COMMAND [ARGS...] with a DISPLAY\n"); return 2; }
    Window w = XCreateSimpleWindow(dpy, DefaultRootWindow(dpy), 0, 0, 152, 112, 0, 0, 0);
    XMapWindow(dpy, w);
    XSync(dpy, False);
    char id[32];
    snprintf(id, sizeof id, "%lu", w);
    printf("host window %s\n", id);
    fflush(stdout);

    char **args = calloc(argc + 1, sizeof *args);
    for (int i = 2; i < argc; i++) args[i - 2] = argv[i];
    args[argc - 2] = "/p";
    args[argc - 1] = id;
    pid_t pid = fork();
    if (pid == 0) { execvp(args[0], args); perror(args[0]); _exit(127); }

    int status;
    Window root, up, *kids;
    unsigned int n;
    XWindowAttributes a;
    sleep(atoi(argv[1]));
    if (XQueryTree(dpy, w, &root, &up, &kids, &n))
        for (unsigned int i = 0; i < n && XGetWindowAttributes(dpy, kids[i], &a); i++)
            printf("saver window %dx%d at %d,%d\n", a.width, a.height, a.x, a.y);
    if (waitpid(pid, &status, WNOHANG) == pid) { printf("saver ended before the window was destroyed\n"); return 1; }
    XDestroyWindow(dpy, w);
    XSync(dpy, False);
    for (int i = 0; i < 50; i++)
    {
        if (waitpid(pid, &status, WNOHANG) == pid) { printf("saver ended by itself\n"); return 0; }
        usleep(100000);
    }
    kill(pid, SIGKILL);
    waitpid(pid, &status, 0);
    printf("saver still running 5 s after the window was destroyed\n");
    return 1;
}
