# Builds the stand-ins and the client, runs the tests, starts the program or its self-test.
# README.md says which is which.
STUBS   := $(CURDIR)/stubs/bin
PRELOAD := $(STUBS)/libkernel32.so:$(STUBS)/wintun.dll
EXE     := $(CURDIR)/src/bin/Release/net48/IxteNor.exe
TESTS   := $(CURDIR)/tests/IxteNor.Tests/bin/Release/net48/IxteNor.Tests.dll
XUNIT   := $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
# The user's display when there is one, else a virtual one.
SCREEN  := $(if $(DISPLAY),,xvfb-run -a)

.PHONY: test build stubs run selftest

test: build
	bash stubs/server/stop.sh
	HOME=$$(mktemp -d) LD_PRELOAD=$(PRELOAD) xvfb-run -a mono $(XUNIT) $(TESTS) -parallel none

build: stubs
	dotnet build -c Release tests/IxteNor.Tests

stubs: $(STUBS)/libkernel32.so $(STUBS)/wintun.dll $(STUBS)/openvpn.exe $(STUBS)/tapctl.exe

$(STUBS)/libkernel32.so: stubs/kernel32.c
	mkdir -p $(STUBS) && gcc -shared -fPIC -O2 -o $@ $< -ldl

$(STUBS)/wintun.dll: stubs/wintun.c
	mkdir -p $(STUBS) && gcc -shared -fPIC -O2 -Wl,-soname,wintun.dll -o $@ $<

$(STUBS)/%.exe: stubs/%.cs
	mkdir -p $(STUBS) && mcs -out:$@ $<

run: build
	bash stubs/server/start.sh
	LD_PRELOAD=$(PRELOAD) $(SCREEN) mono $(EXE); bash stubs/server/stop.sh

# The self-test must find no server at the profile's address.
selftest: build
	bash stubs/server/stop.sh
	LD_PRELOAD=$(PRELOAD) mono $(EXE) --selftest
