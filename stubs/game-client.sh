#!/bin/sh
# Stand-in for the game client at runtime\otclient_gl_x64.exe (Program.GameExe): it only records
# that it was started, and where, by appending its working directory to game-started.log there.
pwd >> game-started.log
