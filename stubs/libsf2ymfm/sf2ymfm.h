/* A plain stand-in of the console's FM chip (YM2612) for running the host here; see sf2ymfm.c. */
#ifndef SF2YMFM_H
#define SF2YMFM_H

#include <stdint.h>

typedef struct sf2ymfm sf2ymfm;

/* Creates one chip at the console's clock of 7670453 Hz, after reset. */
sf2ymfm *sf2ymfm_create(void);
/* Frees a chip made by sf2ymfm_create. */
void sf2ymfm_destroy(sf2ymfm *chip);
/* The rate, in hertz, at which sf2ymfm_generate produces samples: the clock over 144. */
uint32_t sf2ymfm_sample_rate(sf2ymfm *chip);
/* Writes port 0-3: 0 and 2 latch a register address of part I and II, 1 and 3 write its data. */
void sf2ymfm_write(sf2ymfm *chip, uint32_t port, uint32_t data);
/* Reads port 0-3; every port gives the status: bit 7 busy, bit 1 timer B, bit 0 timer A overflow. */
uint32_t sf2ymfm_read(sf2ymfm *chip, uint32_t port);
/* Runs the chip for one sample and stores it in out[0] (left) and out[1] (right). */
void sf2ymfm_generate(sf2ymfm *chip, int16_t *out);

#endif
