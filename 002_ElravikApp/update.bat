@echo off
rem Elravik guncelleyici (UpdateService baslatir): update.bat ZIP PROGRAM_KLASORU EXE SURUM
rem Program kapanana kadar bekler, zipi program klasorunun uzerine acar, programi yeniden baslatir.
set "EXENAME=%~nx3"
:bekle
tasklist /FI "IMAGENAME eq %EXENAME%" 2>nul | find /I "%EXENAME%" >nul && (timeout /t 1 /nobreak >nul & goto bekle)
tar -xf "%~1" -C "%~2"
del "%~1"
start "" "%~3"
