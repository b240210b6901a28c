KERNEL32 = $(CURDIR)/stubs/libkernel32.so
ENV = MONO_IOMAP=all LD_PRELOAD=$(KERNEL32)

all: bin/RegneRedo.exe $(KERNEL32) stubs/Regnessem/nsmsgs.exe

bin/RegneRedo.exe: RegneRedo.csproj src/MainForm.cs src/MainForm.resx src/MainForm.ico src/MainForm.png
	xbuild /nologo /verbosity:quiet RegneRedo.csproj

$(KERNEL32): stubs/kernel32.c
	gcc -shared -fPIC -O2 -o $@ $<

stubs/Regnessem/nsmsgs.exe: stubs/nsmsgs.c
	mkdir -p stubs/Regnessem/Plugins/RestoreMsg
	gcc -O2 -o $@ $<

bin/MainFormTest.dll: tests/MainFormTest.cs bin/RegneRedo.exe
	mcs -nologo -target:library -pkg:nunit -r:bin/RegneRedo.exe -r:System.Windows.Forms.dll -r:System.Drawing.dll -out:$@ $<

test: all bin/MainFormTest.dll
	$(ENV) xvfb-run -a nunit-console -nologo -noresult bin/MainFormTest.dll

run: all
	cd bin && $(ENV) mono RegneRedo.exe

.PHONY: all test run
