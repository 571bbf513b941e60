/* Stand-in for the game McnCraft (a Unity program, not rebuilt here): a plain native program
   that keeps running until it is killed, so that the installer can find it by its name, kill it
   and start it again. Build it into a game folder that also has McnCraft_Data/Mono/ and
   McnCraft_Data/Plugins/: cc -o <game folder>/McnCraft.exe stubs/McnCraft.c */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
