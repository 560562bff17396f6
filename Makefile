# Builds Softpad Companion and its tests; `make test` runs them on a virtual X display.
SCRATCH = $(CURDIR)/build/scratch
EXE = src/bin/Debug/net48/SoftpadCompanion.exe

.PHONY: app all test run

app:
	dotnet build src -nologo

all:
	dotnet build tests -nologo

# The tests get a home, %APPDATA% and %LOCALAPPDATA% of their own, so apps.txt, companion.log
# and the Run value are never the user's.
test: all
	rm -rf $(SCRATCH) && mkdir -p $(SCRATCH)
	HOME=$(SCRATCH) XDG_CONFIG_HOME=$(SCRATCH)/config XDG_DATA_HOME=$(SCRATCH)/data \
	  xvfb-run -a dotnet test tests --no-build

run: app
	mono $(EXE)
