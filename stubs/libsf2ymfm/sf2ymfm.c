/*
 * A plain stand-in of the console's FM chip (YM2612) for running the host here; it is not an FM
 * synthesizer. It keeps the registers, runs timers A and B with their overflow flags, raises the
 * busy flag after each data write, and plays the DAC (register 0x2A, enabled by bit 7 of 0x2B)
 * through channel 6's left/right enables (register 0xB6 of part II). The six FM channels stay silent.
 *
 * Build: cc -shared -fPIC -O2 -o OUT/libsf2ymfm.so stubs/libsf2ymfm/sf2ymfm.c
 */
#include <stdlib.h>
#include <string.h>

#include "sf2ymfm.h"

#define CLOCK 7670453u
/* One sample, and one step of timer A, takes 144 clocks; timer B steps once every 16 samples. */
#define CLOCKS_PER_SAMPLE 144
#define TIMER_B_DIVIDER 16
/* After a data write the chip stays busy for 32 cycles of its internal clock (the clock over 6). */
#define BUSY_CLOCKS (32 * 6)

struct sf2ymfm {
    uint8_t regs[0x200];
    uint32_t address;      /* latched register, 0x100 and up for part II */
    uint32_t timer_a;      /* counts up to 1024 from the 10-bit value in 0x24/0x25 */
    uint32_t timer_b;      /* counts up to 256 from the value in 0x26 */
    uint32_t timer_b_sub;  /* samples towards the next step of timer B */
    uint8_t status;
    int busy;              /* clocks left with the busy flag up */
};

static uint32_t timer_a_value(const sf2ymfm *chip)
{
    return (uint32_t)chip->regs[0x24] << 2 | (chip->regs[0x25] & 3);
}

sf2ymfm *sf2ymfm_create(void)
{
    sf2ymfm *chip = calloc(1, sizeof *chip);
    if (chip == NULL)
        return NULL;
    /* Channels 3 and 6 of each part play on both sides after reset. */
    chip->regs[0xB4] = chip->regs[0xB5] = chip->regs[0xB6] = 0xC0;
    chip->regs[0x1B4] = chip->regs[0x1B5] = chip->regs[0x1B6] = 0xC0;
    /* The DAC rests at its centre. */
    chip->regs[0x2A] = 0x80;
    return chip;
}

void sf2ymfm_destroy(sf2ymfm *chip)
{
    free(chip);
}

uint32_t sf2ymfm_sample_rate(sf2ymfm *chip)
{
    (void)chip;
    return CLOCK / CLOCKS_PER_SAMPLE;
}

/* Register 0x27: bits 0/1 run timers A/B (reloading them as they start), bits 2/3 let their
   overflow raise status bits 0/1, and bits 4/5 clear those status bits without being kept. */
static void write_timer_control(sf2ymfm *chip, uint8_t data)
{
    uint8_t old = chip->regs[0x27];
    if ((data & 0x01) && !(old & 0x01))
        chip->timer_a = timer_a_value(chip);
    if ((data & 0x02) && !(old & 0x02)) {
        chip->timer_b = chip->regs[0x26];
        chip->timer_b_sub = 0;
    }
    if (data & 0x10)
        chip->status &= (uint8_t)~0x01;
    if (data & 0x20)
        chip->status &= (uint8_t)~0x02;
    chip->regs[0x27] = data & 0xCF;
}

void sf2ymfm_write(sf2ymfm *chip, uint32_t port, uint32_t data)
{
    port &= 3;
    data &= 0xFF;
    if ((port & 1) == 0) {
        chip->address = (port & 2) << 7 | data;
        return;
    }
    chip->busy = BUSY_CLOCKS;
    /* A data port writes in the part its address port latched: 1 into part I, 3 into part II. */
    uint32_t reg = (port & 2) << 7 | (chip->address & 0xFF);
    if (reg == 0x27)
        write_timer_control(chip, (uint8_t)data);
    else
        chip->regs[reg] = (uint8_t)data;
}

uint32_t sf2ymfm_read(sf2ymfm *chip, uint32_t port)
{
    (void)port;
    return (uint32_t)chip->status | (chip->busy > 0 ? 0x80u : 0u);
}

static void step_timers(sf2ymfm *chip)
{
    uint8_t control = chip->regs[0x27];
    if ((control & 0x01) && ++chip->timer_a >= 1024) {
        chip->timer_a = timer_a_value(chip);
        if (control & 0x04)
            chip->status |= 0x01;
    }
    if ((control & 0x02) && ++chip->timer_b_sub >= TIMER_B_DIVIDER) {
        chip->timer_b_sub = 0;
        if (++chip->timer_b >= 256) {
            chip->timer_b = chip->regs[0x26];
            if (control & 0x08)
                chip->status |= 0x02;
        }
    }
}

void sf2ymfm_generate(sf2ymfm *chip, int16_t *out)
{
    step_timers(chip);
    if (chip->busy > 0)
        chip->busy -= CLOCKS_PER_SAMPLE;
    int16_t left = 0, right = 0;
    if (chip->regs[0x2B] & 0x80) {
        /* The 8-bit unsigned DAC value, centred and scaled so full swing is half of +-16384. */
        int16_t dac = (int16_t)(((int)chip->regs[0x2A] - 0x80) * 64);
        uint8_t pan = chip->regs[0x1B6];
        left = (pan & 0x80) ? dac : 0;
        right = (pan & 0x40) ? dac : 0;
    }
    out[0] = left;
    out[1] = right;
}
