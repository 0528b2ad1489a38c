-- The tables the page reads, with the columns its SQL names.
CREATE TABLE login9 (
    [key] NVARCHAR(100),
    text NVARCHAR(100),
    parent NVARCHAR(100),
    viv BIT
);

CREATE TABLE rekv (
    nn NUMERIC(18, 0),
    naim NVARCHAR(200)
);

CREATE TABLE vx (
    nom INT,
    org NUMERIC(18, 0),
    datt0 DATE,
    dkk0 DATE,
    dsnk0 NVARCHAR(50),
    ktr BIT,
    nmestonah NVARCHAR(50),
    pop1 NVARCHAR(100),
    pop2 NVARCHAR(100),
    pop3 NVARCHAR(100),
    pop4 NVARCHAR(100),
    pop5 NVARCHAR(100)
);

CREATE TABLE [is] (
    nomis INT,
    org NUMERIC(18, 0),
    datt0 DATE,
    dsk0 DATE,
    datisp0 NVARCHAR(50),
    kon BIT,
    nmestonah NVARCHAR(50),
    pop1 NVARCHAR(100),
    pop2 NVARCHAR(100),
    pop3 NVARCHAR(100),
    pop4 NVARCHAR(100),
    pop5 NVARCHAR(100)
);

CREATE TABLE vnu (
    nomis INT,
    org NUMERIC(18, 0),
    datt0 DATE,
    dsk0 DATE,
    datisp0 NVARCHAR(50),
    kon BIT,
    nmestonah NVARCHAR(50),
    pop1 NVARCHAR(100),
    pop2 NVARCHAR(100),
    pop3 NVARCHAR(100),
    pop4 NVARCHAR(100),
    pop5 NVARCHAR(100)
);
