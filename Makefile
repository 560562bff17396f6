# Builds Softpad Companion, its tests and the stand-ins of stubs/; `make test` runs the tests on
# a virtual X display.
SCRATCH = $(CURDIR)/build/scratch
EXE = src/bin/Debug/net48/SoftpadCompanion.exe
PAD_EXE = stubs/pad/bin/Debug/net48/pad.exe
STUBS = build/stubs/libuser32.so build/stubs/libkernel32.so build/stubs/libptyserial.so

.PHONY: app all test run pad

app: $(STUBS)
	dotnet build src -nologo

all: $(STUBS)
	dotnet build tests -nologo

build/stubs/libuser32.so: LDLIBS = -lX11
build/stubs/libptyserial.so: LDLIBS = -ldl
build/stubs/lib%.so: stubs/%.c
	mkdir -p build/stubs
	gcc -shared -fPIC -O2 -Wall -o $@ $< $(LDLIBS)

# The tests get a home, %APPDATA%, %LOCALAPPDATA% and a machine registry of their own, so
# apps.txt, companion.log, the Run value and the pads plugged in are never the user's.
test: all
	rm -rf $(SCRATCH) && mkdir -p $(SCRATCH)
	HOME=$(SCRATCH) XDG_CONFIG_HOME=$(SCRATCH)/config XDG_DATA_HOME=$(SCRATCH)/data \
	  MONO_REGISTRY_PATH=$(SCRATCH)/registry \
	  xvfb-run -a stubs/env dotnet test tests --no-build

run: app
	stubs/env mono $(EXE)

# The pad stand-in, plugged in until Ctrl-C; options through PAD, e.g. `make pad PAD=--uart`.
pad: $(STUBS)
	dotnet build stubs/pad -nologo
	stubs/env mono $(PAD_EXE) $(PAD)
