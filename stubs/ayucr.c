/*
 * Stand-in for the AYUCR robot controller: not the device, a plain replacement that lets the
 * program's connect, program and read jobs run on a machine without one.
 *
 * ayucr NAME [MODEL VERSION]
 * Opens a pseudo-terminal, links its slave as NAME (COM3 in the working directory is the file
 * that port 3 opens under Mono) and serves until killed. Its flash is 64 pages of 64 bytes,
 * blank (FF 3F words) at the start. With MODEL and VERSION it starts in its application, which
 * answers "\r", "/M", "/V" and "/B"; without them it starts in the bootloader, which answers
 * "\r" and the 'R', 'E' and 'W' commands, and "CK" to a command whose checksum is wrong.
 */
#include <pty.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#define PAGES 64
#define PAGESIZE 64

static unsigned char flash[PAGES][PAGESIZE];
static int master;

static unsigned char get(void)
{
	unsigned char c;
	if (read(master, &c, 1) != 1)
		exit(1);
	return c;
}

static void put(const void *data, size_t length)
{
	if (write(master, data, length) != (ssize_t)length)
		exit(1);
}

static void say(const char *text)
{
	put(text, strlen(text));
}

static void blank(int page)
{
	for (int i = 0; i < PAGESIZE; i++)
		flash[page][i] = i % 2 ? 0x3F : 0xFF;
}

int main(int argc, char **argv)
{
	int slave;
	char name[256];
	struct termios raw;

	if (argc != 2 && argc != 4)
	{
		fprintf(stderr, "usage: ayucr NAME [MODEL VERSION]\n");
		return 2;
	}
	// The slave stays open here too, so the program can close and open the port again.
	if (openpty(&master, &slave, name, NULL, NULL) < 0)
	{
		perror("openpty");
		return 1;
	}
	tcgetattr(slave, &raw);
	cfmakeraw(&raw);
	tcsetattr(slave, TCSANOW, &raw);
	unlink(argv[1]);
	if (symlink(name, argv[1]) < 0)
	{
		perror("symlink");
		return 1;
	}
	for (int page = 0; page < PAGES; page++)
		blank(page);

	int bootloader = argc == 2;
	while (1)
	{
		unsigned char command = get();

		if (!bootloader)
		{
			if (command == '\r')
				say("\r\nOK");
			else if (command == '/')
			{
				unsigned char query = get();
				if (query == 'M' || query == 'V')
				{
					char echo[] = { '/', (char)query, '\r', '\n', 0 };
					say(echo);
					say(query == 'M' ? argv[2] : argv[3]);
					say("\r\nOK");
				}
				else if (query == 'B')
				{
					bootloader = 1;
					say("K");
				}
			}
		}
		else if (command == '\r')
			say("K");
		else if (command == 'R' || command == 'E' || command == 'W')
		{
			// Word address, low byte first, then data for 'W', then the byte sum of all of it.
			unsigned char a0 = get(), a1 = get();
			unsigned char sum = a0 + a1;
			unsigned char data[PAGESIZE];
			if (command == 'W')
				for (int i = 0; i < PAGESIZE; i++)
					sum += data[i] = get();
			if (get() != sum)
			{
				say("CK");
				continue;
			}

			int page = (a0 + 256 * a1) / (PAGESIZE / 2) % PAGES;
			if (command == 'R')
			{
				sum = 0;
				for (int i = 0; i < PAGESIZE; i++)
					sum += flash[page][i];
				put(flash[page], PAGESIZE);
				put(&sum, 1);
			}
			else if (command == 'E')
				blank(page);
			else
				memcpy(flash[page], data, PAGESIZE);
			say("K");
		}
	}
}
