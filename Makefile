DLLS = $(patsubst %,stubs/lib%.so,shlwapi kernel32 wtsapi32 advapi32)
export LD_LIBRARY_PATH := $(CURDIR)/stubs

all: $(DLLS) stubs/explorer
	dotnet build src -c Release

$(DLLS): stubs/winapi.c
	cc -shared -fPIC -o $@ $<

stubs/explorer: stubs/explorer.c
	cc -o $@ $<

test: all
	stubs/explorer & trap 'kill $$!' EXIT; dotnet test tests
