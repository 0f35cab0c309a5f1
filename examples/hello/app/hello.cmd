@echo off
echo Hello!
type "%~dp0data\greeting.txt"
