# make test: builds the library, its kernel32 stand-in and the tests, and runs the tests under Mono
# in a virtual display. make example: runs the example against a loopback device.
PORT ?= COM3
TEXT ?= hello world

test:
	dotnet build tests -nologo -v:q
	xvfb-run -a mono "$$(dotnet msbuild tests -getProperty:PkgXunit_runner_console)/tools/net48/xunit.console.exe" \
		tests/bin/Debug/net48/ComInterfaceForLorbenor.Tests.dll -noshadow -verbose

# The loopback device: socat sends back what the port writes.
example:
	dotnet build example -nologo -v:q
	@dir=$$(mktemp -d); \
	socat pty,rawer,echo=0,link=$$dir/COM3 exec:cat & pid=$$!; \
	for i in $$(seq 50); do [ -e $$dir/COM3 ] && break; sleep 0.1; done; \
	SERIAL_PORT_DIR=$$dir mono example/bin/Debug/net48/ComInterfaceForLorbenor.Example.exe "$(PORT)" "$(TEXT)"; rc=$$?; \
	kill $$pid; rm -rf $$dir; exit $$rc

.PHONY: test example
