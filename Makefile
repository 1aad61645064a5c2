# make test: builds everything and runs the tests; make run: starts the service.
NUGET_ROOT := $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)
OUT := src/bin/Debug/net48
TESTS := tests/SodCheckServer.Tests/bin/Debug/net48

.PHONY: build test run
build:
	$(MAKE) -C stubs
	dotnet build tests/SodCheckServer.Tests/SodCheckServer.Tests.csproj

test: build
	mono $(NUGET_ROOT)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe $(TESTS)/SodCheckServer.Tests.dll -noshadow

run: build
	mono $(OUT)/SodCheckServer.exe $(OUT)/settings.json

# make example: builds example/Example.cs with Mono's mcs against the program and runs it beside
# a copy of the program and the stand-in, with its named key in example/keys.
.PHONY: example
example: build
	mkdir -p example/bin
	cp $(OUT)/SodCheckServer.exe $(OUT)/SodCheckServer.exe.config $(OUT)/libEUSignCP.so example/bin/
	mcs -nologo -out:example/bin/Example.exe -r:example/bin/SodCheckServer.exe example/Example.cs
	cd example/bin && EU_STANDIN_KEYS=$(CURDIR)/example/keys mono Example.exe
