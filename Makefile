# make test: builds the library, the stand-ins, the example and the tests, then runs the tests.
# make run:  runs the example (ARGS="music.mp3" to play a file of your own).
EX := example/bin/Debug/net48
TS := tests/bin/Debug/net48
XUNIT := $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
PTY := $(CURDIR)/out/pty
# socat links two pseudo-terminals: the library opens bot, the robot stand-in robot
SERIAL := mkdir -p $(PTY) && rm -f $(PTY)/*; socat pty,raw,echo=0,link=$(PTY)/bot pty,raw,echo=0,link=$(PTY)/robot & pid=$$!; \
	for i in 1 2 3 4 5 6 7 8 9 10; do [ -e $(PTY)/robot ] && break; sleep 0.5; done; \
	export ROBOT_PORT=$(PTY)/bot ROBOT_PEER_PORT=$(PTY)/robot
MONO = LD_PRELOAD=$(CURDIR)/$(1)/libptyserial.so mono

.PHONY: build test run
build:
	dotnet build tests/Tests.csproj -nologo -v q
	for d in $(EX) $(TS); do for l in ai_stub winmm ptyserial; do \
		gcc -O2 -Wall -shared -fPIC -o $$d/lib$$l.so stubs/$$l.c -ldl || exit 1; done; done

test: build
	$(SERIAL); \
	$(call MONO,$(TS)) $(XUNIT) $(TS)/Tests.dll -noshadow -notrait Category=Display; rc=$$?; \
	xvfb-run -a env $(call MONO,$(TS)) $(XUNIT) $(TS)/Tests.dll -noshadow -trait Category=Display || rc=1; \
	kill $$pid; exit $$rc

run: build
	$(SERIAL); $(call MONO,$(EX)) $(EX)/Example.exe $(ARGS); rc=$$?; kill $$pid; exit $$rc
