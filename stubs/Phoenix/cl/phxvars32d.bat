#!/bin/sh
# Stand-in for Phoenix's phxvars32d.bat, which sets up the compiler's environment: on Linux the
# folder of the cl stand-in on PATH is all that is needed, so this does nothing.
exit 0
