# Stand-in for the OCRR engine script that the service keeps running (the engine itself is not here):
# it prints a line on stdout and one on stderr, runs longer than one 30 s tick, and exits.
import sys
import time

print("ocrr_engine stand-in started by " + sys.executable, flush=True)
sys.stderr.write("ocrr_engine stand-in stderr line\n")
time.sleep(45)
