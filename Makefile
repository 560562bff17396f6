# Builds Softpad Companion, its tests and the stand-ins of stubs/; `make test` runs the tests on
# a virtual X display.
SCRATCH = $(CURDIR)/build/scratch
EXE = src/bin/Debug/net48/SoftpadCompanion.exe
STUBS = build/stubs/libuser32.so build/stubs/libkernel32.so

.PHONY: app all test run

app: $(STUBS)
	dotnet build src -nologo

all: $(STUBS)
	dotnet build tests -nologo

build/stubs/libuser32.so: LDLIBS = -lX11
build/stubs/lib%.so: stubs/%.c
	mkdir -p build/stubs
	gcc -shared -fPIC -O2 -Wall -o $@ $< $(LDLIBS)

# The tests get a home, %APPDATA% and %LOCALAPPDATA% of their own, so apps.txt, companion.log
# and the Run value are never the user's.
test: all
	rm -rf $(SCRATCH) && mkdir -p $(SCRATCH)
	HOME=$(SCRATCH) XDG_CONFIG_HOME=$(SCRATCH)/config XDG_DATA_HOME=$(SCRATCH)/data \
	  xvfb-run -a stubs/env dotnet test tests --no-build

run: app
	stubs/env mono $(EXE)
