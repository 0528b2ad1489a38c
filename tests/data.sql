-- The tests' data: two organisations, a user who sees all, a user who sees what is addressed
-- to them or to their unit, and documents of each list type in each status.
INSERT INTO login9 ([key], text, parent, viv) VALUES
    ('u1', 'Админ', 'd1', 0),
    ('u2', 'Петров', 'd1', 1),
    ('d1', 'Канцелярия', '0_', 0);

INSERT INTO rekv (nn, naim) VALUES (1, 'Первая'), (2, 'Вторая');

INSERT INTO vx (nom, org, datt0, dkk0, dsnk0, ktr, nmestonah, pop1, pop3, pop5) VALUES
    (1, 1, '2021-03-05', '2021-04-01', '', 1, '12', 'Петров', NULL, NULL),
    (2, 1, '2021-03-06', NULL, '01.04.2021', 0, '12a', NULL, 'Канцелярия', NULL),
    (3, 1, '2021-03-07', NULL, '', 0, '', NULL, NULL, 'Сидоров'),
    (4, 2, '2021-03-08', NULL, '', 0, '', 'Петров', NULL, NULL),
    (5, 2, '2021-03-09', NULL, '', 0, '', NULL, NULL, NULL);

INSERT INTO [is] (nomis, org, datt0, dsk0, datisp0, kon, nmestonah, pop2, pop4) VALUES
    (11, 1, '2021-05-01', NULL, '', 1, '', 'Петров', NULL),
    (12, 1, '2021-05-02', NULL, '02.06.2021', 0, '', NULL, 'Канцелярия'),
    (13, 1, '2021-05-03', NULL, '', 0, '', 'Сидоров', NULL),
    (14, 2, '2021-05-04', NULL, '', 0, '', 'Петров', NULL);

INSERT INTO vnu (nomis, org, datt0, dsk0, datisp0, kon, nmestonah, pop1) VALUES
    (21, 1, '2021-07-01', NULL, '', 0, '', NULL),
    (22, 1, '2021-07-02', NULL, '03.08.2021', 1, '', 'Петров'),
    (23, 2, '2021-07-03', NULL, '', 0, '', NULL);
