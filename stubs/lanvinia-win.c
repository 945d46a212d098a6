/* Stand-in für user32.dll und dwmapi.dll unter Linux, über Monos dllmap (LanviNia.exe.config)
   eingebunden: die drei Aufrufe, die das Programm macht, tun hier nichts und melden Erfolg. */
int DwmSetWindowAttribute(void *fenster, int attribut, int *wert, int groesse) { return 0; }
int FlashWindow(void *fenster, int an) { return 1; }
int AllowSetForegroundWindow(int prozess) { return 1; }
