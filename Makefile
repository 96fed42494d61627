# `make` builds both programs and the stand-ins of stubs/; `make test` also runs every test under Xvfb.
export LD_LIBRARY_PATH := $(CURDIR)/stubs/lib:$(LD_LIBRARY_PATH)
export PATH := $(CURDIR)/stubs/path:$(PATH)

all: stubs/lib/libuser32.dll.so stubs/lib/libwinspool.drv.so
	dotnet build tests/Tests.csproj

stubs/lib/libuser32.dll.so: stubs/user32.c stubs/utf16.h
stubs/lib/libwinspool.drv.so: stubs/winspool.c stubs/utf16.h

stubs/lib/%.so:
	mkdir -p stubs/lib && gcc -shared -fPIC -O2 -Wall -o $@ $<

test: all
	STUBS_LOG=$(CURDIR)/tests/bin/stubs.log xvfb-run -a dotnet test tests/Tests.csproj --no-build

.PHONY: all test
