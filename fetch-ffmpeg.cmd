@echo off
rem Downloads an FFmpeg 7.1 shared win64 build and puts its DLLs into runtimes\ffmpeg\win-x64\bin,
rem the folder FfmpegRuntime looks in. Building the app copies that folder beside AVCue.App.exe.
setlocal
cd /d "%~dp0"
set "ZIP=%TEMP%\ffmpeg-7.1-win64-shared.zip"
set "UNPACKED=%TEMP%\ffmpeg-7.1-win64-shared"
set "TARGET=runtimes\ffmpeg\win-x64\bin"

curl -L --fail -o "%ZIP%" https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-n7.1-latest-win64-lgpl-shared-7.1.zip || exit /b 1
if exist "%UNPACKED%" rmdir /s /q "%UNPACKED%"
mkdir "%UNPACKED%"
tar -xf "%ZIP%" -C "%UNPACKED%" || exit /b 1
if not exist "%TARGET%" mkdir "%TARGET%"
for /d %%D in ("%UNPACKED%\*") do copy /y "%%D\bin\*.dll" "%TARGET%" >nul || exit /b 1
rmdir /s /q "%UNPACKED%"
del "%ZIP%"
echo FFmpeg libraries are in %CD%\%TARGET%
